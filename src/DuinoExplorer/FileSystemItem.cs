/*
 * Holds the display data for one directory listing entry, with the date and size kept as
 * preformatted strings.
 */
using System.IO;

namespace DuinoClient {
	public class FileSystemItem {
		public bool IsDir { get; private set; }

		public string Name { get; private set; }

		public string Size { get; private set; }

		public string Date { get; private set; }

		/// <summary>
		/// Every directory gets this placeholder as its size, through Directory().
		/// </summary>
		public static string DirSize = "--";

		public FileSystemItem(string name, bool isDir, string date, string size) {
			this.Name = name;
			this.IsDir = isDir;
			this.Date = date;
			this.Size = size;
		}

		public static FileSystemItem Directory(string name, string date) {
			return new FileSystemItem(name, true, date, DirSize);
		}

		public static FileSystemItem File(string name, string date, string size) {
			return new FileSystemItem(name, false, date, size);
		}

		public static FileSystemItem FromFSInfo(FileSystemInfo info) {
			// Local entries are converted here: directories get the placeholder size, and files
			// get their length in bytes, so a 1024-byte file shows "1024 B".
			if (info is DirectoryInfo)
				return Directory(info.Name, info.LastWriteTime.ToString());
			else
				return File(info.Name, info.LastWriteTime.ToString(), (info as FileInfo).Length + " B");
		}
	}
}
