/*
 * Carries out the storage operations with System.IO calls on a real folder. Every method first
 * turns its relative path into a file system path through FullPath, which joins it to root, or
 * uses it as given when root is null or empty. An empty path means the root itself, or the current
 * directory without a root. Listings come back relative to the folder asked for and sorted without
 * regard to case. Save and Close do nothing, as each call already acts on disk.
 */
namespace FSUtilsNS {
	using System;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// A folder of the file system. Paths are used below root; with a null root (Instance) they
	/// are used as given.
	/// </summary>
	public class LocalFolder : FolderListingBase {
		public static LocalFolder Instance = new LocalFolder(null);

		string root;

		public LocalFolder(string root) {
			this.root = root;
		}

		/// <summary>
		/// Without a root, paths resolve against the current directory, so that directory
		/// identifies this storage.
		/// </summary>
		public override string Id { get { return root ?? Environment.CurrentDirectory; } }

		public override string FolderName { get { return root ?? ""; } }

		/// <summary>
		/// Example: root "C:\data" and path "sub\a.txt" give "C:\data\sub\a.txt"; a null root and
		/// path "" give ".".
		/// </summary>
		string FullPath(string path) {
			path = path ?? "";
			if (!string.IsNullOrEmpty(root))
				path = path == "" ? root : Path.Combine(root, path);
			else if (path == "")
				path = ".";
			// Off Windows, '\' is no separator to the file system.
			return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
		}

		/// <summary>
		/// Cuts the length of dir off each path, then the separator left in front. This works
		/// because Directory.GetFiles and GetDirectories return paths that begin with dir as passed
		/// in, so dir "." and ".\sub\c.txt" give "sub\c.txt".
		/// </summary>
		string[] Relative(string dir, string[] paths) {
			return paths.Select(f => f.Substring(dir.Length).TrimStart('\\', '/')).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
		}

		public override string[] GetFileList(string path = "", string pattern = "*", string listOpt = "") {
			string dir = FullPath(path);
			if (!Directory.Exists(dir))
				return new string[0];
			bool bNoHidden = HasOption(listOpt, "nohidden");
			string[] files = Directory.GetFiles(dir, pattern, HasOption(listOpt, "current") ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
			// Each file's attributes are read only when nohidden is set, because the || stops at
			// !bNoHidden otherwise.
			return Relative(dir, files.Where(f => !bNoHidden || (File.GetAttributes(f) & FileAttributes.Hidden) == 0).ToArray());
		}

		public override string[] GetFolderList(string path = "", string pattern = "*", SearchOption searchOption = SearchOption.AllDirectories, string listOpt = "") {
			string dir = FullPath(path);
			if (!Directory.Exists(dir))
				return new string[0];
			return Relative(dir, Directory.GetDirectories(dir, pattern, searchOption));
		}

		public override Stream Open(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite) {
			// Other openers may read the file while this stream is open, but not write to it.
			return new FileStream(FullPath(path), mode, access, FileShare.Read);
		}

		public override bool IsFolderEmpty(string path) {
			return !Directory.EnumerateFileSystemEntries(FullPath(path)).Any();
		}

		public override void CreateFolder(string path) {
			Directory.CreateDirectory(FullPath(path));
		}

		public override bool FolderExists(string path) {
			return Directory.Exists(FullPath(path));
		}

		public override bool FileExists(string path) {
			return File.Exists(FullPath(path));
		}

		public override FileOrFolderAttributes GetAttributes(string file, string attributes = "lastaccesstime,creationtime,lastwritetime,attributes") {
			string p = FullPath(file);
			// The folder check comes first so a folder gets a DirectoryInfo with size 0; anything
			// else is taken as a file, and a missing one fails the Exists check below.
			FileSystemInfo info = Directory.Exists(p) ? new DirectoryInfo(p) : new FileInfo(p);
			if (!info.Exists)
				throw new FileNotFoundException("Could not find file '" + p + "'", p);

			return Attributes(attributes, info.LastWriteTimeUtc, info.LastAccessTimeUtc, info.CreationTimeUtc, info is FileInfo ? ((FileInfo)info).Length : 0, info.Attributes);
		}

		public override void SetAttributes(string file, FileOrFolderAttributes attr) {
			string p = FullPath(file);
			// A default time or zero attributes mean "leave unchanged", so an object filled by
			// GetAttributes with a short list changes only what that list named.
			if (attr.CreationTime != default(DateTime))
				File.SetCreationTimeUtc(p, attr.CreationTime);
			if (attr.LastAccessTime != default(DateTime))
				File.SetLastAccessTimeUtc(p, attr.LastAccessTime);
			if (attr.LastWriteTime != default(DateTime))
				File.SetLastWriteTimeUtc(p, attr.LastWriteTime);
			if (attr.Attributes != 0)
				File.SetAttributes(p, attr.Attributes);
		}

		public override void DeleteFile(string file) {
			File.Delete(FullPath(file));
		}

		public override void DeleteFolder(string folder) {
			// Not recursive: Directory.Delete throws IOException when the folder still holds
			// entries.
			Directory.Delete(FullPath(folder));
		}

		public override void Save() {
		}

		public override void Close(bool bSave) {
		}
	}
}
