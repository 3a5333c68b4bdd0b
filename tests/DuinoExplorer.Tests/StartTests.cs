using System.IO;
using System.Linq;
using System.Windows.Forms;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	[Collection("DuinoExplorer")]
	public class StartTests {
		[Fact]
		public void MainWindowOpensOnTheSecondPathOfTheList() {
			using (FormMain main = new FormMain()) {
				main.Show();
				Application.DoEvents();
				ComboBox pathBox = main.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<ComboBox>()).Single();
				Assert.Equal(((string)pathBox.Items[1]).TrimEnd('/', '\\'), pathBox.Text);
				main.Close();
			}
		}
	}
}
