namespace FSUtilsNS {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Ionic.Zip;
	using MWA.Progress;

	/// <summary>
	/// A zip archive (or a self-extracting exe: a stub with the zip behind it) seen as a folder.
	/// Entry names take '\' and '/' alike; folders, attributes and times are kept in the entries.
	/// </summary>
	public class ZipFolder : FolderListingBase, IDisposable {
		/// <summary>When set, entries written are protected with SimplePassword.</summary>
		public static bool bSimplePasswordProtectAllFiles = false;
		const string SimplePassword = "FSUtils";

		public string zipFilename;
		public ZipFile zip;
		string sfxStub;
		long lSaveTotal;

		/// <summary>The window the save reports to, and whose Cancel stops it; set by FSUtils while it shows.</summary>
		public IProgressCallback progress { get; set; }

		public ZipFolder(string zipFilename, FileMode mode) {
			this.zipFilename = zipFilename;
			string file = IoPath(zipFilename);
			if (File.Exists(file))
				zip = ZipFile.Read(file);
			else if (mode == FileMode.Open)
				throw new FileNotFoundException("Could not find file '" + zipFilename + "'", zipFilename);
			else
				zip = new ZipFile();
		}

		public override string Id { get { return IoPath(zipFilename); } }

		public override string FolderName { get { return IoPath(zipFilename); } }

		static string IoPath(string path) {
			return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
		}

		static string EntryName(string path) {
			return (path ?? "").Replace('\\', '/').Trim('/');
		}

		static string Prefix(string path) {
			string name = EntryName(path);
			return name == "" ? "" : name + "/";
		}

		ZipEntry Entry(string path) {
			string name = EntryName(path);
			return name == "" ? null : zip[name] ?? zip[name + "/"];
		}

		ZipEntry ExistingEntry(string path) {
			return Entry(path) ?? throw new FileNotFoundException("Could not find '" + path + "' in " + zipFilename, path);
		}

		/// <summary>Entry and folder names below path, relative to it, with '/' between folders.</summary>
		IEnumerable<string> NamesBelow(string path, bool bFolders) {
			string prefix = Prefix(path);
			foreach (ZipEntry e in zip.Entries) {
				string name = e.FileName.TrimEnd('/');
				if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || name.Length == prefix.Length)
					continue;
				name = name.Substring(prefix.Length);
				if (bFolders) {
					// Folders without an entry of their own are named by the paths below them.
					string[] parts = name.Split('/');
					for (int i = 1; i < parts.Length + (e.IsDirectory ? 1 : 0); i++)
						yield return string.Join("/", parts, 0, i);
				} else if (!e.IsDirectory) {
					yield return name;
				}
			}
		}

		/// <summary>The names whose last part matches the wildcard pattern (* and ?), as folder listings match them.</summary>
		string[] Matching(IEnumerable<string> names, string pattern, bool bCurrentOnly) {
			Regex wildcard = new Regex("^" + Regex.Escape(pattern ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
			return names.Distinct(StringComparer.OrdinalIgnoreCase)
				.Where(n => !(bCurrentOnly && n.Contains('/')) && wildcard.IsMatch(n.Substring(n.LastIndexOf('/') + 1)))
				.Select(n => n.Replace('/', Path.DirectorySeparatorChar)).ToArray();
		}

		public override string[] GetFileList(string path = "", string pattern = "*", string listOpt = "") {
			IEnumerable<string> names = NamesBelow(path, false);
			if (HasOption(listOpt, "nohidden"))
				names = names.Where(n => (Entry(Prefix(path) + n).Attributes & FileAttributes.Hidden) == 0);
			return Matching(names, pattern, HasOption(listOpt, "current"));
		}

		public override string[] GetFolderList(string path = "", string pattern = "*", SearchOption searchOption = SearchOption.AllDirectories, string listOpt = "") {
			return Matching(NamesBelow(path, true), pattern, searchOption == SearchOption.TopDirectoryOnly);
		}

		/// <summary>
		/// Reading gives the entry's bytes; writing gives a stream whose bytes become the entry
		/// when it is closed.
		/// </summary>
		public override Stream Open(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.ReadWrite) {
			ZipEntry entry = mode == FileMode.Open || mode == FileMode.Truncate ? ExistingEntry(path) : Entry(path);
			if (access == FileAccess.Read)
				return Reader(entry);

			EntryStream s = new EntryStream(this, EntryName(path));
			if (entry != null && mode != FileMode.Create && mode != FileMode.Truncate) {
				using (Stream r = Reader(entry))
					r.CopyTo(s);
				if (mode != FileMode.Append)
					s.Position = 0;
			}
			return s;
		}

		Stream Reader(ZipEntry entry) {
			// An entry written since the archive was read holds its bytes in memory.
			if (entry.Source == ZipEntrySource.Stream)
				return new MemoryStream(((MemoryStream)entry.InputStream).ToArray(), false);
			return entry.UsesEncryption ? entry.OpenReader(SimplePassword) : entry.OpenReader();
		}

		class EntryStream : MemoryStream {
			ZipFolder folder;
			string name;

			public EntryStream(ZipFolder folder, string name) {
				this.folder = folder;
				this.name = name;
			}

			protected override void Dispose(bool disposing) {
				if (folder != null) {
					ZipEntry entry = folder.zip.UpdateEntry(name, ToArray());
					if (bSimplePasswordProtectAllFiles) {
						entry.Encryption = EncryptionAlgorithm.PkzipWeak;
						entry.Password = SimplePassword;
					}
					folder = null;
				}
				base.Dispose(disposing);
			}
		}

		public override bool IsFolderEmpty(string path) {
			return !NamesBelow(path, false).Any() && !NamesBelow(path, true).Any();
		}

		public override void CreateFolder(string path) {
			string[] parts = EntryName(path).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 1; i <= parts.Length; i++) {
				string folder = string.Join("/", parts, 0, i);
				if (zip[folder + "/"] == null)
					zip.AddDirectoryByName(folder);
			}
		}

		public override bool FolderExists(string path) {
			string prefix = Prefix(path);
			return prefix == "" || zip.Entries.Any(e => e.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		public override bool FileExists(string path) {
			ZipEntry entry = Entry(path);
			return entry != null && !entry.IsDirectory;
		}

		public override FileOrFolderAttributes GetAttributes(string file, string attributes = "lastaccesstime,creationtime,lastwritetime,attributes") {
			ZipEntry entry = ExistingEntry(file);
			return Attributes(attributes, entry.ModifiedTime, entry.AccessedTime, entry.CreationTime, Size(entry), entry.Attributes);
		}

		public override void SetAttributes(string file, FileOrFolderAttributes attr) {
			ZipEntry entry = ExistingEntry(file);
			if (attr.LastWriteTime != default(DateTime) || attr.LastAccessTime != default(DateTime) || attr.CreationTime != default(DateTime)) {
				entry.SetEntryTimes(attr.CreationTime != default(DateTime) ? attr.CreationTime : entry.CreationTime,
					attr.LastAccessTime != default(DateTime) ? attr.LastAccessTime : entry.AccessedTime,
					attr.LastWriteTime != default(DateTime) ? attr.LastWriteTime : entry.ModifiedTime);
			}
			if (attr.Attributes != 0)
				entry.Attributes = attr.Attributes;
		}

		public override void DeleteFile(string file) {
			zip.RemoveEntry(ExistingEntry(file));
		}

		public override void DeleteFolder(string folder) {
			ZipEntry entry = Entry(folder);
			if (entry != null)
				zip.RemoveEntry(entry);
		}

		/// <summary>The archive is saved behind this stub, making a self-extracting exe.</summary>
		public void SetSfxStub(string stubPath) {
			sfxStub = stubPath;
		}

		static long Size(ZipEntry entry) {
			return entry.IsDirectory ? 0 : entry.Source == ZipEntrySource.Stream ? entry.InputStream.Length : entry.UncompressedSize;
		}

		/// <summary>
		/// Steps the window through the entries as they are written, from FSUtils.lBytesCopied on,
		/// and cancels the save when the window is being cancelled.
		/// </summary>
		void ReportSave(object sender, SaveProgressEventArgs e) {
			if (progress == null)
				return;
			if (e.EventType == ZipProgressEventType.Saving_Started) {
				lSaveTotal = zip.Entries.Sum(Size);
			} else if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry) {
				long size = Size(e.CurrentEntry);
				progress.StepOneFile(FSUtils.lBytesCopied, lSaveTotal, size);
				progress.SetText(Path.GetFileName(e.CurrentEntry.FileName.TrimEnd('/')) + " ...");
				FSUtils.lBytesCopied += size;
			} else if (e.EventType == ZipProgressEventType.Saving_EntryBytesRead) {
				progress.StepFileTo(e.BytesTransferred);
			} else {
				return;
			}
			e.Cancel = progress.IsAborting;
		}

		/// <summary>A save cancelled through the window leaves the file as it was.</summary>
		public override void Save() {
			string file = IoPath(zipFilename);
			zip.SaveProgress -= ReportSave; // once, however often the archive is saved
			zip.SaveProgress += ReportSave;
			if (sfxStub == null) {
				zip.Save(file);
				return;
			}
			string temp = file + ".tmp";
			using (FileStream fs = File.Create(temp)) {
				byte[] stub = File.ReadAllBytes(IoPath(sfxStub));
				fs.Write(stub, 0, stub.Length);
				zip.Save(fs);
			}
			if (progress != null && progress.IsAborting) {
				File.Delete(temp);
				return;
			}
			zip.Dispose();
			File.Delete(file);
			File.Move(temp, file);
			zip = ZipFile.Read(file);
		}

		public override void Close(bool bSave) {
			if (bSave)
				Save();
			zip.Dispose();
		}

		public void Dispose() {
			Close(false);
		}

		/// <summary>.zip, and .exe, which may be a self-extracting archive.</summary>
		public static bool IsZipExtension(string name) {
			string extension = Path.GetExtension(name).ToLowerInvariant();
			return extension == ".zip" || extension == ".exe";
		}

		/// <summary>Whether the file is a readable zip, a zip behind an exe included.</summary>
		public static bool IsZipFile(string path) {
			return File.Exists(IoPath(path)) && ZipFile.IsZipFile(IoPath(path), false);
		}
	}
}
