/*
 * Runs FSReader against DuinoServer, which the Device fixture started on the folder sd. Tests
 * write their files straight into sd, act through FSReader.ServerPath, which maps onto sd, and
 * then check the disk. Because every test shares sd, each keeps to its own top folder (LIST, COPY,
 * DEL and so on). A few tests set up their own listener instead, to get a request that hangs or a
 * scripted failure, and the last test checks the 8.3 name guess without any network.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	[Collection("DuinoExplorer")]
	public class RemoteTests {
		readonly string sd;

		public RemoteTests(Device device) {
			sd = device.Folder;
		}

		[Fact]
		public void ListsARemoteFolderWithDateAndSize() {
			Helpers.Write(sd, "LIST/abc.txt", "hello");
			Helpers.Write(sd, "LIST/SUB/x.txt", "x");
			Reader reader = new Reader();
			// ServerPath ends in '/', so appending "LIST" gives the URL of sd/LIST.
			reader.FS.GetDirInfo(FSReader.ServerPath + "LIST");
			var items = ((List<FileSystemItem>)reader.Result()).OrderBy(i => i.Name).ToList();

			Assert.Equal(new[] { "abc.txt", "SUB" }, items.Select(i => i.Name));
			Assert.False(items[0].IsDir);
			// "hello" is 5 bytes, hence "5 B".
			Assert.Equal("5 B", items[0].Size);
			// A remote date is the text of DuinoServer's listing, which writes yyyy-MM-dd
			// HH:mm:ss, so it is compared in that format.
			Assert.Equal(File.GetLastWriteTime(Path.Combine(sd, "LIST", "abc.txt")).ToString("yyyy-MM-dd HH:mm:ss"), items[0].Date);
			Assert.True(items[1].IsDir);
		}

		[Fact]
		public void StopCancelsARemoteLoad() {
			// Port 0 lets the system choose a free port. The listener accepts connections but
			// never answers, so the load hangs until Cancel.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			Reader reader = new Reader();
			reader.FS.GetDirInfo("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
			reader.FS.Cancel();
			// A cancelled load arrives as a WebException whose status is RequestCanceled.
			Assert.Equal(WebExceptionStatus.RequestCanceled, ((WebException)reader.Error()).Status);
			silent.Stop();
		}

		[Fact]
		public void CopiesRemoteFilesAndFoldersDown() {
			Helpers.Write(sd, "COPY/a.txt", "file a");
			Helpers.Write(sd, "COPY/DIR/SUB/b.txt", "file b");
			Reader reader = new Reader();
			reader.FS.DoCopy(Helpers.Files(FSReader.ServerPath + "COPY/a.txt", FSReader.ServerPath + "COPY/DIR/"));
			// Unlike a local copy, a remote copy first downloads the files and then answers a null
			// result.
			Assert.Null(reader.Result());

			// Ordinal order puts "DIR" before "a.txt" because upper-case letters sort before
			// lower-case ones.
			Assert.Equal(new[] { "DIR", "a.txt" }, reader.Clipboard.Cast<string>().Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
			// Every downloaded item is expected in the same temporary folder, taken here from the
			// first entry.
			string tmp = Path.GetDirectoryName(reader.Clipboard[0]);
			Assert.Equal("file a", File.ReadAllText(Path.Combine(tmp, "a.txt")));
			Assert.Equal("file b", File.ReadAllText(Path.Combine(tmp, "DIR", "SUB", "b.txt")));
		}

		[Fact]
		public void PastesAFileAndAFolderWithAnEmptySubfolderUp() {
			// "FOLD/EMPTY/" ends in '/', so Write makes it as an empty folder; PASTE does not
			// exist on the device yet.
			string from = Helpers.NewFolder("up.txt", "FOLD/c.txt", "FOLD/EMPTY/");
			Reader reader = new Reader();
			reader.FS.DoPaste(FSReader.ServerPath + "PASTE", Helpers.Files(Path.Combine(from, "up.txt"), Path.Combine(from, "FOLD")));
			reader.Result();

			Assert.Equal("up.txt", File.ReadAllText(Path.Combine(sd, "PASTE", "up.txt")));
			Assert.Equal("FOLD/c.txt", File.ReadAllText(Path.Combine(sd, "PASTE", "FOLD", "c.txt")));
			// The empty subfolder must exist on the device and hold nothing.
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(sd, "PASTE", "FOLD", "EMPTY")));
		}

		[Fact]
		public void AFolderPasteThatFailsOnALocalFileLeavesTheNextDeleteWorking() {
			// "FOLD/" makes the folder only; the symbolic link is added next, inside it.
			string from = Helpers.NewFolder("FOLD/");
			// a link to nothing: listed in the folder, but not readable
			Process.Start("ln", "-s missing " + Path.Combine(from, "FOLD", "LINK.TXT")).WaitForExit();
			Helpers.Write(sd, "FAIL/x.txt", "x");
			Reader reader = new Reader();
			reader.FS.DoPaste(FSReader.ServerPath + "FAIL", Helpers.Files(Path.Combine(from, "FOLD")));
			// Reading the link fails with FileNotFoundException, and a null result still follows,
			// which is expected to end the paste.
			Assert.IsType<FileNotFoundException>(reader.Error());
			Assert.Null(reader.Result());

			// This delete must go through after the failed paste, which is the point of the test.
			reader.FS.DoDelete(Helpers.Files(FSReader.ServerPath + "FAIL/x.txt"));
			reader.Result();
			Assert.False(File.Exists(Path.Combine(sd, "FAIL", "x.txt")));
		}

		[Fact]
		public void DeletesAFileAndAFolderWithContent() {
			Helpers.Write(sd, "DEL/x.txt", "x");
			Helpers.Write(sd, "DEL/FULL/SUB/y.txt", "y");
			Helpers.Write(sd, "DEL/FULL/z.txt", "z");
			Helpers.Write(sd, "DEL/keep.txt", "keep");
			Reader reader = new Reader();
			reader.FS.DoDelete(Helpers.Files(FSReader.ServerPath + "DEL/x.txt", FSReader.ServerPath + "DEL/FULL/"));
			reader.Result();
			// keep.txt must be the only entry left, so FULL went with its subfolder and files.
			Assert.Equal(new[] { Path.Combine(sd, "DEL", "keep.txt") }, Directory.GetFileSystemEntries(Path.Combine(sd, "DEL")));
		}

		[Fact]
		public void MakesANewRemoteFolder() {
			Reader reader = new Reader();
			// Neither NEW nor FOLDER exists beforehand; the result is the URL of the new folder.
			reader.FS.InsertNewFolder(FSReader.ServerPath + "NEW/FOLDER");
			Assert.Equal(FSReader.ServerPath + "NEW/FOLDER", reader.Result());
			// The new folder must be empty, so the helper file used to make it must be gone.
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(sd, "NEW", "FOLDER")));
		}

		[Fact]
		public void ANewFolderWhoseHelperFileIsNotDeletedReachesExceptions() {
			// a device that takes the PUT of the new folder's helper file and refuses its DELETE
			HttpListener device = new HttpListener();
			device.Prefixes.Add("http://127.0.0.1:8222/");
			device.Start();
			new Thread(() => {
				foreach (int status in new[] { 200, 500 }) {
					HttpListenerContext context = device.GetContext();
					context.Response.StatusCode = status;
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
			Reader reader = new Reader();
			reader.FS.InsertNewFolder("http://127.0.0.1:8222/NEW");
			// The 500 on the second request reaches Exceptions as a WebException whose Response
			// keeps the status.
			Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)((WebException)reader.Error()).Response).StatusCode);
			device.Stop();
		}

		[Fact]
		public void RenamesARemoteFile() {
			Helpers.Write(sd, "REN/old.txt", "old");
			Reader reader = new Reader();
			reader.FS.Rename(FSReader.ServerPath + "REN/old.txt", "new.txt");
			Assert.Equal("new.txt", reader.Result());
			Assert.Equal("old", File.ReadAllText(Path.Combine(sd, "REN", "new.txt")));
		}

		[Fact]
		public void ANameThatIsNot8Point3Answers422() {
			Helpers.Write(sd, "BAD/old.txt", "old");
			Reader reader = new Reader();
			// "longname" fits the 8 characters, but the extension "text" has 4 where DuinoServer
			// allows 3, so the rename is refused with 422.
			reader.FS.Rename(FSReader.ServerPath + "BAD/old.txt", "longname.text");
			WebException rename = (WebException)reader.Error();
			Assert.Equal((HttpStatusCode)422, ((HttpWebResponse)rename.Response).StatusCode);
			// A failed rename carries no "Path" entry, while a failed upload carries the target
			// URL under "Path".
			Assert.False(rename.Data.Contains("Path"));

			// "toolongname" has 11 characters, more than 8.
			string from = Helpers.NewFolder("toolongname.txt");
			reader.FS.DoPaste(FSReader.ServerPath + "BAD", Helpers.Files(Path.Combine(from, "toolongname.txt")));
			WebException upload = (WebException)reader.Error();
			Assert.Equal((HttpStatusCode)422, ((HttpWebResponse)upload.Response).StatusCode);
			Assert.Equal(FSReader.ServerPath + "BAD/toolongname.txt", upload.Data["Path"]);
			// Neither request may change the folder: old.txt stays, and nothing new is written.
			Assert.Equal(new[] { Path.Combine(sd, "BAD", "old.txt") }, Directory.GetFileSystemEntries(Path.Combine(sd, "BAD")));
		}

		[Fact]
		public void TheGuessIsAn8Point3Name() {
			// A name longer than 8 characters keeps its first six, upper-cased, followed by "~1".
			Assert.Equal("LONGFI~1", RenameDialog.MakeGuess("longfilename"));
			// "readme" fits, so it gets no "~1"; the extension is cut to three letters, "MAR".
			Assert.Equal("README.MAR", RenameDialog.MakeGuess("readme.markdown"));
			Assert.Equal("VERYLO~1.TXT", RenameDialog.MakeGuess("verylongname.txt"));
			// In a URL only the last segment is guessed, and its space is kept: "new folder name"
			// becomes "NEW FO~1".
			Assert.Equal("http://127.0.0.1:8221/SUB/NEW FO~1", RenameDialog.MakeGuess("http://127.0.0.1:8221/SUB/new folder name"));
		}
	}
}
