using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace DuinoClient {
	public class FSReader {
		public System.Action<Exception> Exceptions;

		public System.Action<StringCollection> SetClipboardFileList;

		public System.Action<object> Result;

		public Action<int> IsRemote;

		/// <summary>
		/// Write-only; it just forwards the step callback to the client.
		/// </summary>
		public Action DoStep { set { client.StepPerformed = value; } }

		private HttpClient client;

		public static readonly string ServerPath = HttpExplorer.Properties.Settings.Default.ServerPath;

		/// <summary>
		/// Returned by ReadHistory when no history file exists or reading it fails.
		/// </summary>
		public static string[] DefaultPathes = new string[] { @"C:\", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + '\\', ServerPath };

		private static string appdir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\DuinoExplorer\\";

		private static string tmpDir = appdir + "tmpDir\\";

		private static string historypath = appdir + "history.txt";

		/// <summary>
		/// Visited paths, with the current path on top.
		/// </summary>
		Stack<string> url_list = new Stack<string>();

		public FSReader() {
			client = new HttpClient();
			client.Exceptions = EmitException;
			client.Result = EmitResult;
		}

		public bool IsRemotePath(string path) {
			return path != null && path.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Needs at least two entries. It pops the current path and returns the one below without
		/// popping it. Example: stack [A, B] with B on top returns A and leaves [A], and a
		/// following GetDirInfo(A) does not push A again.
		/// </summary>
		public string LastUrl() {
			if (url_list.Count < 2)
				return null;
			else {
				url_list.Pop();
				return url_list.Peek();
			}
		}

		public void GetDirInfo(string path) {
			// A path equal to the top entry is not pushed, so refreshing adds no duplicates. The
			// path is stored before "home" is converted.
			if (url_list.Count == 0 || url_list.Peek() != path) {
				url_list.Push(path);
			}
			path = ConvertSpecialPathes(path);
			bool remote = IsRemotePath(path);
			if (remote && IsRemote != null)
				IsRemote(-1);
			try {
				if (remote) {
					// The remote listing arrives later through the client's Result, while the
					// local listing is emitted right away as a list of FileSystemItem.
					client.DirList(path);
				} else {
					DirectoryInfo di = new DirectoryInfo(path);
					FileSystemInfo[] files = di.GetFileSystemInfos();
					EmitResult(Convert(files));
				}
			} catch (Exception e) {
				EmitException(e);
			}
		}


		///
		/// Path convertion
		/// 
		private string ConvertSpecialPathes(string path) {
			// Only the exact word "home", in any case, maps to the Personal folder. Every other
			// path passes through unchanged.
			if (path.Equals("home", StringComparison.CurrentCultureIgnoreCase))
				return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			else
				return path;
		}


		///
		/// File system ops
		///

		public void Cancel() {
			client.CancelAsync();
		}

		public void DoCopy(StringCollection files) {
			// Null or empty input returns without raising Result.
			if (files == null || files.Count == 0)
				return;
			// The first entry decides remote or local for the whole collection.
			if (IsRemotePath(files[0])) {
				if (IsRemote != null)
					IsRemote(files.Count + 1);
				// Emptied first so the clipboard lists only this download.
				ClearTmpDir();

				// A temporary Result handler. When the downloads finish, it puts the top-level
				// tmpDir entries on the clipboard, restores EmitResult and emits null.
				client.Result = (object l) => {
					StringCollection local_files = FullDirInfo(tmpDir);
					if (local_files != null && SetClipboardFileList != null)
						SetClipboardFileList(local_files);
					client.Result = EmitResult;
					EmitResult(null);
				};
				client.DownloadItems(files, tmpDir);
			} else {//local
				// Local files go to the clipboard as they are, and no Result is raised.
				if (SetClipboardFileList != null)
					SetClipboardFileList(files);
			}
		}

		public void DoPaste(string path, StringCollection files) {
			if (IsRemotePath(path)) {
				if (IsRemote != null)
					IsRemote(files.Count + 1);
				// A trailing separator lets names be appended directly, for example "C:\dst"
				// becomes "C:\dst\" and then "C:\dst\a.txt".
				if (!string.IsNullOrEmpty(path) && path.Last() != '/')
					path += '/';
				client.UploadItems(files, path);
			} else {
				if (!string.IsNullOrEmpty(path) && path.Last() != Path.DirectorySeparatorChar)
					path += Path.DirectorySeparatorChar;
				List<FileSystemItem> list = new List<FileSystemItem>(files.Count);

				// Each item is copied on its own: a failure is reported and the loop goes on. The
				// list holds only the items that were copied and is emitted once at the end.
				foreach (string name in files) {
					try {
						FileInfo fi = new FileInfo(name);
						if (fi.Exists) {
							fi.CopyTo(path + fi.Name);
							list.Add(FileSystemItem.FromFSInfo(fi));
						} else {
							DirectoryInfo folder = new DirectoryInfo(name);
							if (folder.Exists) {
								CopyFolderTo(folder, path);
								list.Add(FileSystemItem.FromFSInfo(folder));
							} else {
								Console.WriteLine("not found: " + name);
								// Caught just below, so a missing item is reported through
								// EmitException like any other failure.
								throw new FileNotFoundException("Not found", name);
							}
						}

					} catch (Exception e) {
						EmitException(e);
					}
				}
				EmitResult(list);
			}
		}

		public void DoDelete(StringCollection files) {
			if (files == null || files.Count == 0)
				return;
			if (IsRemotePath(files[0])) {
				if (IsRemote != null)
					IsRemote(-1);
				client.DeleteItems(files);
			} else {//local
				foreach (string name in files) {
					try {
						// Directories are removed with all their contents.
						if (Directory.Exists(name))
							Directory.Delete(name, true);
						else
							File.Delete(name);
					} catch (Exception e) {
						EmitException(e);
					}
				}
				// Emits the input names, including any that failed to delete.
				EmitResult(files);
			}
		}

		public void InsertNewFolder(string name) {
			try {
				if (IsRemotePath(name)) {
					if (IsRemote != null)
						IsRemote(-1);
					client.CreateFolder(name);
				} else {
					Directory.CreateDirectory(name);
					// Emits the full path that was created.
					EmitResult(name);
				}
			} catch (Exception e) {
				EmitException(e);
			}
		}

		public void Rename(string fullName, string newName) {
			try {
				if (IsRemotePath(fullName)) {
					if (IsRemote != null)
						IsRemote(-1);
					client.RenameItem(fullName, newName);
				} else {
					if (File.Exists(fullName)) {
						FileInfo fi = new FileInfo(fullName);
						// Renaming keeps the item in its own directory. A path that is not a file
						// is treated as a directory, so if neither exists, MoveTo throws and the
						// error is reported.
						fi.MoveTo(Path.Combine(fi.DirectoryName, newName));
					} else {
						DirectoryInfo di = new DirectoryInfo(fullName);
						di.MoveTo(Path.Combine(di.Parent.FullName, newName));
					}
					// Emits only the new name, not the full path.
					EmitResult(newName);
				}

			} catch (Exception e) {
				EmitException(e);
			}
		}

		public string GetParentDir(string path) {
			if (!string.IsNullOrEmpty(path)) {
				if (!IsRemotePath(path)) {
					DirectoryInfo di = new DirectoryInfo(path);
					DirectoryInfo pa = di.Parent;
					// Returns null at a drive root.
					return pa != null ? pa.FullName : null;
				} else {
					int lst = path.TrimEnd(new char[] { '/' }).LastIndexOf('/');
					return lst > 6 ? path.Substring(0, lst) : null;
				}
			} else
				return null;
		}

		/// <summary>
		/// Recreates the folder under path, overwriting files that already exist, and recurses into
		/// subfolders. An error stops only the rest of this folder and is reported.
		/// </summary>
		private void CopyFolderTo(DirectoryInfo folder, string path) {
			path = Path.Combine(path, folder.Name);
			try {
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				FileInfo[] files = folder.GetFiles();
				foreach (FileInfo file in files) {
					file.CopyTo(Path.Combine(path, file.Name), true);
				}
				DirectoryInfo[] subdirs = folder.GetDirectories();
				foreach (DirectoryInfo subdir in subdirs) {
					CopyFolderTo(subdir, path);
				}
			} catch (Exception e) {
				EmitException(e);
			}
		}

		private List<FileSystemItem> Convert(FileSystemInfo[] fs) {
			List<FileSystemItem> result = new List<FileSystemItem>(fs.Length);
			foreach (FileSystemInfo item in fs)
				result.Add(FileSystemItem.FromFSInfo(item));
			return result;
		}

		private StringCollection FullDirInfo(string path) {
			DirectoryInfo tmpDirInfo = new DirectoryInfo(path);
			FileSystemInfo[] files = tmpDirInfo.GetFileSystemInfos();
			// Returns null for an empty folder, so the copy handler leaves the clipboard
			// unchanged.
			if (files.Length == 0)
				return null;
			StringCollection strCol = new StringCollection();
			foreach (FileSystemInfo item in files)
				strCol.Add(item.FullName);
			return strCol;
		}

		/// <summary>
		/// Creates tmpDir if it is missing, otherwise deletes everything in it, recursing into
		/// subfolders.
		/// </summary>
		private void ClearTmpDir() {
			DirectoryInfo di = new DirectoryInfo(tmpDir);
			if (!di.Exists) {
				di.Create();
			} else {
				FileSystemInfo[] files = di.GetFileSystemInfos();
				foreach (FileSystemInfo f in files) {
					if (f is DirectoryInfo) {
						(f as DirectoryInfo).Delete(true);
					} else
						f.Delete();
				}
			}
		}

		public void SaveHistory(string[] items) {
			try {
				if (!Directory.Exists(appdir))
					Directory.CreateDirectory(appdir);
				// The history file is overwritten each time. Empty entries are skipped, and null
				// items leave an empty file.
				System.IO.StreamWriter file = File.CreateText(historypath);

				if (items != null) {
					foreach (string txt in items)
						if (!string.IsNullOrEmpty(txt))
							file.WriteLine(txt);
				}
				file.Close();
			} catch (Exception e) {
				EmitException(e);
			}
		}

		public string[] ReadHistory() {
			try {
				if (File.Exists(historypath)) {
					var res = File.ReadAllLines(historypath);
					// An existing but empty file yields just the Personal folder, not
					// DefaultPathes.
					return res.Length > 0 ? res : new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
				} else
					return DefaultPathes;
			} catch (Exception e) {
				EmitException(e);
			}
			// Reached only after a read error.
			return DefaultPathes;
		}

		public void EmitResult(object res) {
			if (Result != null)
				Result(res);
		}

		public void EmitException(Exception exc) {
			// Each failure raises Result with null before Exceptions, so Result listeners hear
			// back even when an operation fails.
			EmitResult(null);
			if (Exceptions != null)
				Exceptions(exc);
		}
	}
}
