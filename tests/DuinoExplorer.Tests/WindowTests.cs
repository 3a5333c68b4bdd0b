/*
 * Drives FormMain and its dialogs as a user would, with menu clicks, key presses raised through
 * Helpers.Press and label edits, on local folders and on DuinoServer's folder sd. Helpers.Dialogs
 * answers each modal dialog with Apply, or else OK, and returns the titles, so each test asserts
 * exactly which dialogs appeared. Lists and texts that fill later are polled with WaitFor, which
 * pumps the window's events. Tests that set a path run inside KeepingHistory, so the saved history
 * is put back afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	[Collection("DuinoExplorer")]
	public class WindowTests {
		readonly string sd;

		public WindowTests(Device device) {
			sd = device.Folder;
		}

		[Fact]
		public void BrowsesALocalFolderInTheTreeAndTheList() {
			string dir = Helpers.NewFolder("sub/inner/x.txt", "sub/b.txt");
			Helpers.KeepingHistory(() => {
				using (FormMain main = Helpers.OpenMain()) {
					TreeView tree = Helpers.Find<TreeView>(main).Single();
					ListView list = Helpers.Find<ListView>(main).Single();
					// Browsing a local folder must open no dialog.
					Assert.Empty(Helpers.Dialogs(() => {
						main.SetPath(dir);
						// The tree's first node is expected to stand for the folder just set, with
						// sub as its only child.
						TreeNode sub = tree.Nodes[0].Nodes.Cast<TreeNode>().Single();
						sub.Expand();
						// Expanding sub must show its only subfolder, inner.
						Assert.Equal("inner", sub.Nodes.Cast<TreeNode>().Single().Text);
						tree.SelectedNode = sub;
					}));
					// Selecting sub in the tree fills the list with sub's own entries, a file and
					// a folder.
					Assert.Equal(new[] { "b.txt", "inner" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
				}
			});
		}

		[Fact]
		public void TheHistoryKeepsANewPathAndLosesADeletedOne() {
			string dir = Helpers.NewFolder();
			Helpers.KeepingHistory(() => {
				using (FormMain main = Helpers.OpenMain()) {
					main.SetPath(dir);
					// Setting a path puts it first in the saved history.
					Assert.Equal(dir, new FSReader().ReadHistory()[0]);

					// Delete on the open drop-down's entry, as the key press raises it
					ComboBox pathBox = Helpers.Find<ComboBox>(main).Single();
					pathBox.DroppedDown = true;
					// Delete with the drop-down open removes the entry from the box and from the
					// saved history.
					Helpers.Press(pathBox, Keys.Delete);
					Assert.DoesNotContain(dir, pathBox.Items.Cast<string>());
					Assert.DoesNotContain(dir, new FSReader().ReadHistory());

					// and again, now that no entry is selected
					int left = pathBox.Items.Count;
					Helpers.Press(pathBox, Keys.Delete);
					// With no entry selected, a second Delete must remove nothing.
					Assert.Equal(left, pathBox.Items.Count);
				}
			});
		}

		[Fact]
		public void ANewFolderWithALongNameIsMadeUnderTheGuessedName() {
			Helpers.Write(sd, "GUESS/KEEP.TXT", "keep");
			Helpers.KeepingHistory(() => {
				using (FormMain main = Helpers.OpenMain()) {
					main.SetPath(FSReader.ServerPath + "GUESS");
					ListView list = Helpers.Find<ListView>(main).Single();
					// Waits for the remote listing, which holds only KEEP.TXT.
					Helpers.WaitFor(() => list.Items.Count == 1);
					// with an existing item selected, and its name open for editing, as after a second click on it
					list.Items[0].Selected = true;
					// The open edit on KEEP.TXT must not get in the way of New Folder or rename
					// KEEP.TXT.
					list.Items[0].BeginEdit();
					// The only dialog expected is "Rename", whose Apply takes the guessed name:
					// "longfolder" becomes "LONGFO~1".
					Assert.Equal(new[] { "Rename" }, Helpers.Dialogs(() => {
						Helpers.MenuItem(main, "New Folder").PerformClick();
						// the label edit's name box, which has the focus
						TextBox name = (TextBox)((ContainerControl)main.ActiveControl).ActiveControl;
						name.Text = "longfolder";
						Helpers.Press(name, Keys.Return);
						Helpers.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == "LONGFO~1"));
					}));
					Assert.True(Directory.Exists(Path.Combine(sd, "GUESS", "LONGFO~1")));
					// KEEP.TXT keeps its name, so the edit that was open on it changed nothing.
					Assert.True(File.Exists(Path.Combine(sd, "GUESS", "KEEP.TXT")));
				}
			});
		}

		[Fact]
		public void TheViewMenuSetsTheListsView() {
			using (FormMain main = Helpers.OpenMain()) {
				ListView list = Helpers.Find<ListView>(main).Single();
				foreach (View view in new[] { View.Tile, View.LargeIcon, View.SmallIcon, View.List, View.Details }) {
					// Each View value's name is also the text of its menu item.
					Helpers.MenuItem(main, view.ToString()).PerformClick();
					Assert.Equal(view, list.View);
				}
			}
		}

		[Fact]
		public void CutSaysItIsNotSupportedAndCopies() {
			string dir = Helpers.NewFolder("a.txt");
			Helpers.KeepingHistory(() => {
				using (FormMain main = Helpers.OpenMain()) {
					main.SetPath(dir);
					Helpers.Find<ListView>(main).Single().Items[0].Selected = true;
					// Cut shows one dialog, titled "Cut", and still puts the file on the system
					// clipboard as a file drop list.
					Assert.Equal(new[] { "Cut" }, Helpers.Dialogs(Helpers.MenuItem(main, "Cut").PerformClick));
					Assert.Equal(new[] { Path.Combine(dir, "a.txt") }, Clipboard.GetFileDropList().Cast<string>());
				}
			});
		}

		[Fact]
		public void AboutOpensItsWindow() {
			using (FormMain main = Helpers.OpenMain()) {
				Helpers.MenuItem(main, "About").PerformClick();
				// The About window is opened without Dialogs, so the test finds it by its title
				// and closes it itself.
				Form about = Application.OpenForms.Cast<Form>().Single(f => f.Text == "About DuinoExplorer");
				Assert.Contains(Helpers.Find<Label>(about), l => l.Text.Contains("Copyright"));
				about.Close();
			}
		}

		[Fact]
		public void ServerSelectListsTheDeviceAndApplyOpensIt() {
			Helpers.Write(sd, "ROOT.TXT", "root");
			Helpers.KeepingHistory(() => {
				using (FormMain main = Helpers.OpenMain()) {
					ServerSelect select = new ServerSelect(main);
					select.Show(main);
					ListView servers = Helpers.Find<ListView>(select).Single();
					Helpers.WaitFor(() => servers.Items.Count > 0);
					// The description is the one DuinoServer sends in its discovery answer,
					// "DuinoServer " followed by its folder, and the address is ServerPath.
					Assert.Equal(new[] { "DuinoServer " + sd, FSReader.ServerPath },
						servers.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

					Helpers.Find<Button>(select).Single(b => b.Text == "Apply").PerformClick();
					ListView files = Helpers.Find<ListView>(main).Single();
					Helpers.WaitFor(() => files.Items.Cast<ListViewItem>().Any(i => i.Text == "ROOT.TXT"));
					// After Apply, the path box shows ServerPath without its trailing slash.
					Assert.Equal(FSReader.ServerPath.TrimEnd('/'), Helpers.Find<ComboBox>(main).Single().Text);
				}
			});
		}

		[Fact]
		public void JsonEditorPutsATextAndGetsItBack() {
			using (FormMain main = Helpers.OpenMain()) {
				JSEditor editor = new JSEditor(main, FSReader.ServerPath + "JSON.TXT");
				editor.Show(main);
				// The method box is told apart as the only combo box with three items.
				ComboBox method = Helpers.Find<ComboBox>(editor).Single(c => c.Items.Count == 3);
				TextBox output = Helpers.Find<TextBox>(editor).Single(t => !t.ReadOnly);
				TextBox input = Helpers.Find<TextBox>(editor).Single(t => t.ReadOnly);
				Button send = Helpers.Find<Button>(editor).Single(b => b.Text == "Send");

				// The method at index 1 writes the text to JSON.TXT; DuinoServer answers a write
				// with the body, which shows in the read-only box.
				method.SelectedIndex = 1;
				output.Text = "{\"led\": 1}";
				send.PerformClick();
				Helpers.WaitFor(() => input.Text == "{\"led\": 1}");
				Assert.Equal("{\"led\": 1}", File.ReadAllText(Path.Combine(sd, "JSON.TXT")));

				// The method at index 0 reads the file back into the editable box, which is
				// cleared first so that the wait can only succeed on the answer.
				method.SelectedIndex = 0;
				output.Text = "";
				send.PerformClick();
				Helpers.WaitFor(() => output.Text == "{\"led\": 1}");

				// a malformed address is shown, and Send can be pressed again
				Helpers.Find<ComboBox>(editor).Single(c => c != method).Text = "127.0.0.1/JSON.TXT";
				Assert.Equal(new[] { "an error occured:" }, Helpers.Dialogs(send.PerformClick));
				Assert.True(send.Enabled);
				editor.Close();
			}
		}
	}
}
