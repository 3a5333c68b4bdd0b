using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	/// Set up once before every test: the program's settings from the test assembly's config (src/App.config),
	/// and the stand-in device of stubs/DuinoServer serving a new temporary folder at FSReader.ServerPath.
	public class Device {
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public Device() {
			UseTheTestConfig();
			Start();
		}

		/// Mono's settings provider reads the entry assembly's config, and a test host has none of ours.
		/// Kept apart from FSReader's static fields, which read the settings once.
		static void UseTheTestConfig() {
			// The Settings type is found by name in FSReader's assembly, and each entry's raw XML
			// text is stored as its value.
			SettingsBase settings = (SettingsBase)typeof(FSReader).Assembly.GetType("HttpExplorer.Properties.Settings").GetProperty("Default").GetValue(null);
			ClientSettingsSection config = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/HttpExplorer.Properties.Settings");
			foreach (SettingElement setting in config.Settings)
				settings[setting.Name] = setting.Value.ValueXml.InnerText;
		}

		void Start() {
			Assert.StartsWith("http://127.0.0.1:", FSReader.ServerPath);
			Directory.CreateDirectory(Folder);
			// Main never returns, so it runs on a background thread that ends with the test
			// process.
			new Thread(() => DuinoServer.Program.Main(new string[] { Folder })) { IsBackground = true }.Start();
			// The request throws WebException until the listener is up.
			Helpers.WaitFor(() => {
				try {
					new WebClient().DownloadString(FSReader.ServerPath);
					return true;
				} catch (WebException) {
					return false;
				}
			});
		}
	}

	/// Every test class joins it, so the tests run one after another, behind the set-up above.
	[CollectionDefinition("DuinoExplorer")]
	public class DeviceCollection : ICollectionFixture<Device> {
	}

	/// An FSReader joined as FormMain joins it, with its answers kept for the test.
	public class Reader {
		public readonly FSReader FS = new FSReader();

		public StringCollection Clipboard;

		/// <summary>
		/// Blocking collections, because the callbacks may arrive on another thread while the test
		/// waits.
		/// </summary>
		readonly BlockingCollection<object> results = new BlockingCollection<object>();

		readonly BlockingCollection<Exception> errors = new BlockingCollection<Exception>();

		public Reader() {
			FS.Result = results.Add;
			FS.Exceptions = errors.Add;
			FS.SetClipboardFileList = files => Clipboard = files;
		}

		/// The next result; fails if an exception came with it.
		public object Result() {
			// Only exceptions already delivered when the result arrives are checked. One arriving
			// later is left for the next call.
			object res;
			Assert.True(results.TryTake(out res, 10000), "no result");
			Exception e;
			if (errors.TryTake(out e))
				Assert.Fail(e.ToString());
			return res;
		}

		public Exception Error() {
			Exception e;
			Assert.True(errors.TryTake(out e, 10000), "no exception");
			return e;
		}
	}

	public static class Helpers {
		public static StringCollection Files(params string[] paths) {
			StringCollection col = new StringCollection();
			col.AddRange(paths);
			return col;
		}

		/// <summary>
		/// Each file gets its own relative name as content, so "abc.txt" holds 7 bytes.
		/// </summary>
		public static string NewFolder(params string[] files) {
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			foreach (string file in files)
				Write(dir, file, file);
			return dir;
		}

		/// Writes text to a file under dir, creating the folders on the way; a name ending in '/' is an empty folder.
		public static void Write(string dir, string name, string text) {
			string path = Path.Combine(dir, name);
			// For "sub/", GetDirectoryName gives the sub folder itself, so only the folder is
			// made.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (!name.EndsWith("/"))
				File.WriteAllText(path, text);
		}

		/// Pumps the window's events until the condition holds.
		public static void WaitFor(Func<bool> condition) {
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition()) {
				Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
				// Completions posted to the UI thread and WinForms timers run only while events
				// are pumped.
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		public static IEnumerable<T> Find<T>(Control parent) where T : Control {
			// Depth-first, so controls nested in containers are found too.
			foreach (Control c in parent.Controls) {
				if (c is T)
					yield return (T)c;
				foreach (T t in Find<T>(c))
					yield return t;
			}
		}

		/// Runs the action and answers each dialog that it opens with its Apply button, or else OK; returns the dialogs' titles.
		public static List<string> Dialogs(Action action) {
			List<string> titles = new List<string>();
			List<Form> before = Application.OpenForms.Cast<Form>().ToList();
			// A modal dialog runs its own message loop, so this timer still ticks while action is
			// blocked in one. Forms open before the call are left alone.
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
				timer.Tick += (s, e) => {
					foreach (Form dialog in Application.OpenForms.Cast<Form>().Except(before).Where(f => f.Modal).ToList()) {
						titles.Add(dialog.Text);
						Button apply = Find<Button>(dialog).FirstOrDefault(b => b.Text == "Apply");
						// Setting DialogResult on a modal form closes it.
						if (apply != null)
							apply.PerformClick();
						else
							dialog.DialogResult = DialogResult.OK;
					}
				};
				timer.Start();
				action();
			}
			return titles;
		}

		public static FormMain OpenMain() {
			FormMain main = new FormMain();
			// Showing the main form must open no dialog.
			Assert.Empty(Dialogs(main.Show));
			return main;
		}

		public static ToolStripItem MenuItem(FormMain main, string text) {
			// StatusStrip is a ToolStrip too, so it is excluded, and exactly one other strip must
			// exist. Drop-down items are searched one level deep.
			IEnumerable<ToolStripItem> items = Find<ToolStrip>(main).Single(t => !(t is StatusStrip)).Items.Cast<ToolStripItem>();
			return items.Concat(items.OfType<ToolStripDropDownButton>().SelectMany(d => d.DropDownItems.Cast<ToolStripItem>()))
				.First(i => i.Text == text);
		}

		/// Raises the key press on the control, as the keyboard does.
		public static void Press(Control control, Keys key) {
			// OnKeyDown is protected, hence the reflection. Only KeyDown is raised, not KeyPress
			// or KeyUp.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) });
		}

		/// Runs the test and puts the path history back as it was.
		public static void KeepingHistory(Action test) {
			FSReader reader = new FSReader();
			string[] history = reader.ReadHistory();
			try {
				test();
			} finally {
				// In finally, so a failing test still puts the stored history back.
				reader.SaveHistory(history);
			}
		}
	}
}
