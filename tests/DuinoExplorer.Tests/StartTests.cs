/*
 * Opens FormMain through Helpers.OpenMain, which fails if any dialog appears, and checks the path
 * the window starts on, given the saved path history.
 */
using System.Linq;
using System.Windows.Forms;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	[Collection("DuinoExplorer")]
	public class StartTests {
		[Fact]
		public void MainWindowOpensOnTheSecondPathOfTheList() {
			using (FormMain main = Helpers.OpenMain()) {
				ComboBox pathBox = Helpers.Find<ComboBox>(main).Single();
				// The second history entry, with trailing slashes trimmed.
				Assert.Equal(((string)pathBox.Items[1]).TrimEnd('/', '\\'), pathBox.Text);
			}
		}

		[Fact]
		public void WithAHistoryOfOnePathTheWindowOpensOnIt() {
			string dir = Helpers.NewFolder();
			Helpers.KeepingHistory(() => {
				new FSReader().SaveHistory(new[] { dir });
				using (FormMain main = Helpers.OpenMain())
					Assert.Equal(dir, Helpers.Find<ComboBox>(main).Single().Text);
			});
		}
	}
}
