namespace FSUtilsNS {
	using System;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// Times, size and attributes of a file or folder. GetAttributes fills what its comma list
	/// names; SetAttributes applies what is filled (times other than default, attributes other
	/// than 0). Times are UTC.
	/// </summary>
	public class FileOrFolderAttributes {
		public DateTime LastWriteTime;
		public DateTime LastAccessTime;
		public DateTime CreationTime;
		public long Size;
		public FileAttributes Attributes;
	}

	/// <summary>
	/// A storage FSUtils copies from and to: a folder, a zip archive or a plug-in. Paths are
	/// relative to the storage's root and take '\' and '/' alike.
	/// </summary>
	public abstract class FolderListingBase {
		public abstract string Id { get; }
		public abstract string FolderName { get; }

		/// <summary>
		/// Files below path, relative to it, sub folders included. listOpt "current" lists that
		/// folder alone, "nohidden" leaves hidden files out. A missing folder has no files.
		/// </summary>
		public abstract string[] GetFileList(string path = "", string pattern = "*", string listOpt = "");
		public abstract string[] GetFolderList(string path = "", string pattern = "*", SearchOption searchOption = SearchOption.AllDirectories, string listOpt = "");
		public abstract Stream Open(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite);
		public abstract bool IsFolderEmpty(string path);
		public abstract void CreateFolder(string path);
		public abstract bool FolderExists(string path);
		public abstract bool FileExists(string path);
		public abstract FileOrFolderAttributes GetAttributes(string file, string attributes = "lastaccesstime,creationtime,lastwritetime,attributes");
		public abstract void SetAttributes(string file, FileOrFolderAttributes attr);
		public abstract void DeleteFile(string file);
		public abstract void DeleteFolder(string folder);
		public abstract void Save();
		public abstract void Close(bool bSave);

		public static bool IsPathSeparator(char c) {
			return c == '\\' || c == '/';
		}

		/// <summary>
		/// Makes sure tempPath is a folder; when it names none, a new folder (folderName, or a
		/// random name) is made under the system's temporary folder and handed back.
		/// </summary>
		public static void GetTempFolder(ref string tempPath, string folderName) {
			if (string.IsNullOrEmpty(tempPath))
				tempPath = Path.Combine(Path.GetTempPath(), folderName ?? "FSUtils-" + Path.GetRandomFileName());
			Directory.CreateDirectory(tempPath);
		}

		public byte[] ReadAllBytes(string path) {
			using (Stream s = Open(path, FileMode.Open, FileAccess.Read)) {
				MemoryStream ms = new MemoryStream();
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		/// <summary>Attributes with what the comma list names filled.</summary>
		protected static FileOrFolderAttributes Attributes(string names, DateTime lastWriteTime, DateTime lastAccessTime, DateTime creationTime, long size, FileAttributes attributes) {
			return new FileOrFolderAttributes {
				LastWriteTime = HasOption(names, "lastwritetime") ? lastWriteTime : default(DateTime),
				LastAccessTime = HasOption(names, "lastaccesstime") ? lastAccessTime : default(DateTime),
				CreationTime = HasOption(names, "creationtime") ? creationTime : default(DateTime),
				Size = HasOption(names, "size") ? size : 0,
				Attributes = HasOption(names, "attributes") ? attributes : 0
			};
		}

		protected static bool HasOption(string listOpt, string option) {
			return (listOpt ?? "").Split(',', ' ').Any(o => o.Trim().Equals(option, StringComparison.OrdinalIgnoreCase));
		}
	}
}
