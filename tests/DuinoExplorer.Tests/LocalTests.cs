/*
 * Runs FSReader on local temporary folders. Each test builds its own folder with
 * Helpers.NewFolder, starts one operation through a new Reader, and then checks the answer taken
 * from the Reader's queues and what is on disk. Result fails the test if an exception is queued
 * alongside, and Error waits for one, so a failure is expected as a queued exception and not as a
 * throw. The collection attribute only makes these tests run in turn with the other classes; they
 * never reach the device.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DuinoClient;
using Xunit;

namespace DuinoExplorer.Tests {
	[Collection("DuinoExplorer")]
	public class LocalTests {
		[Fact]
		public void ListsAFolderWithNameDateAndSize() {
			// NewFolder writes each file's own relative path as its text, so "abc.txt" holds 7
			// characters, which is the "7 B" expected below.
			string dir = Helpers.NewFolder("abc.txt", "sub/x.txt");
			Reader reader = new Reader();
			reader.FS.GetDirInfo(dir);
			// Sorted by name so that the asserts don't depend on the order in which the folder's
			// entries are listed.
			var items = ((List<FileSystemItem>)reader.Result()).OrderBy(i => i.Name).ToList();

			Assert.Equal(new[] { "abc.txt", "sub" }, items.Select(i => i.Name));
			Assert.False(items[0].IsDir);
			Assert.Equal("7 B", items[0].Size);
			Assert.True(items[1].IsDir);
			// A folder carries the DirSize marker instead of a byte count.
			Assert.Equal(FileSystemItem.DirSize, items[1].Size);
			// Local dates are compared in the default ToString format, unlike remote ones, which
			// keep the device listing's text.
			Assert.Equal(new FileInfo(Path.Combine(dir, "abc.txt")).LastWriteTime.ToString(), items[0].Date);
		}

		[Fact]
		public void AMissingFolderReachesExceptions() {
			Reader reader = new Reader();
			// The folder "gone" is never created, so the load must report
			// DirectoryNotFoundException through Exceptions.
			reader.FS.GetDirInfo(Path.Combine(Helpers.NewFolder(), "gone"));
			Assert.IsType<DirectoryNotFoundException>(reader.Error());
		}

		[Fact]
		public void CopyHandsTheSelectionToTheClipboard() {
			string dir = Helpers.NewFolder("a.txt", "sub/b.txt");
			Reader reader = new Reader();
			// The folder is given with a trailing separator, as a selection would give it.
			StringCollection files = Helpers.Files(Path.Combine(dir, "a.txt"), Path.Combine(dir, "sub") + Path.DirectorySeparatorChar);
			reader.FS.DoCopy(files);
			// Assert.Same: a local copy hands over the very collection it was given, without
			// copying any file.
			Assert.Same(files, reader.Clipboard);
		}

		[Fact]
		public void PastesAFileAndAFolderWithItsContent() {
			string from = Helpers.NewFolder("a.txt", "sub/deep/b.txt");
			string to = Helpers.NewFolder();
			Reader reader = new Reader();
			// The pasted folder has no trailing separator while the file is a plain path; both are
			// expected to arrive, and the result list is checked only for holding two items.
			reader.FS.DoPaste(to, Helpers.Files(Path.Combine(from, "a.txt"), Path.Combine(from, "sub") + Path.DirectorySeparatorChar));
			Assert.Equal(2, ((List<FileSystemItem>)reader.Result()).Count);

			Assert.Equal("a.txt", File.ReadAllText(Path.Combine(to, "a.txt")));
			// The text "sub/deep/b.txt" at that place shows that the folder's nesting came along.
			Assert.Equal("sub/deep/b.txt", File.ReadAllText(Path.Combine(to, "sub", "deep", "b.txt")));
		}

		[Fact]
		public void PasteGoesOnPastAFileThatIsThereAlready() {
			string from = Helpers.NewFolder("a.txt", "b.txt");
			// The target already holds a.txt, so pasting it fails with IOException, and b.txt,
			// listed after it, must still be written.
			string to = Helpers.NewFolder("a.txt");
			Reader reader = new Reader();
			reader.FS.DoPaste(to, Helpers.Files(Path.Combine(from, "a.txt"), Path.Combine(from, "b.txt")));
			Assert.IsType<IOException>(reader.Error());
			Assert.True(File.Exists(Path.Combine(to, "b.txt")));
		}

		[Fact]
		public void DeletesAFileAndAFolderWithContent() {
			string dir = Helpers.NewFolder("a.txt", "sub/deep/b.txt", "keep.txt");
			Reader reader = new Reader();
			reader.FS.DoDelete(Helpers.Files(Path.Combine(dir, "a.txt"), Path.Combine(dir, "sub") + Path.DirectorySeparatorChar));
			reader.Result();
			// Only keep.txt may remain, so the folder went with all of its content.
			Assert.Equal(new[] { Path.Combine(dir, "keep.txt") }, Directory.GetFileSystemEntries(dir));
		}

		[Fact]
		public void MakesANewFolder() {
			string path = Path.Combine(Helpers.NewFolder(), "NewFolder");
			Reader reader = new Reader();
			reader.FS.InsertNewFolder(path);
			// The result of a new folder is its full path.
			Assert.Equal(path, reader.Result());
			Assert.True(Directory.Exists(path));
		}

		[Fact]
		public void RenamesAFileAndAFolder() {
			string dir = Helpers.NewFolder("a.txt", "sub/b.txt");
			Reader reader = new Reader();
			reader.FS.Rename(Path.Combine(dir, "a.txt"), "c.txt");
			// A rename answers only the new name, not the full path.
			Assert.Equal("c.txt", reader.Result());
			reader.FS.Rename(Path.Combine(dir, "sub"), "other");
			Assert.Equal("other", reader.Result());

			Assert.Equal("a.txt", File.ReadAllText(Path.Combine(dir, "c.txt")));
			Assert.True(File.Exists(Path.Combine(dir, "other", "b.txt")));
		}

		[Fact]
		public void GoesUpAndBack() {
			string dir = Helpers.NewFolder("sub/a.txt");
			string sub = Path.Combine(dir, "sub");
			Reader reader = new Reader();
			Assert.Equal(dir, reader.FS.GetParentDir(sub));
			// A URL loses its last segment and its trailing slash: ".../A/B/" gives ".../A"; the
			// server root has no parent and gives null.
			Assert.Equal("http://127.0.0.1:8221/A", reader.FS.GetParentDir("http://127.0.0.1:8221/A/B/"));
			Assert.Null(reader.FS.GetParentDir("http://127.0.0.1:8221/"));

			// Nothing loaded yet, so there is nowhere to go back to.
			Assert.Null(reader.FS.LastUrl());
			reader.FS.GetDirInfo(dir);
			reader.FS.GetDirInfo(sub);
			reader.FS.GetDirInfo(sub);
			// After loading dir, sub and sub again, going back gives dir: the repeated load of sub
			// is expected not to add an entry, and returning dir is expected to use that entry up,
			// hence the null after it.
			Assert.Equal(dir, reader.FS.LastUrl());
			Assert.Null(reader.FS.LastUrl());
		}
	}
}
