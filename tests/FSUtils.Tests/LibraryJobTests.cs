/*
 * These tests call the program's classes in-process rather than starting the exe. AnyFolder picks
 * zip or folder access from the path it is given. FSUtils' static helpers copy and compare files
 * between folder listings, and LocalFolder and ZipFolder are checked to list a tree the same way.
 * Paths inside a zip go through Windows so they use '\'. FSUtils.UseGUI is static and is set to
 * false before each FSUtils copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static FSUtilsNS.Tests.TestHelpers;

namespace FSUtilsNS.Tests {
	/// <summary>AnyFolder and FSUtils' static calls, as another program uses them.</summary>
	public class LibraryJobTests {
		/// <summary>AnyFolder is written for Windows paths: these run through the archive with '\'.</summary>
		static string Windows(string path) {
			// For example "/tmp/x/a.zip" becomes "\tmp\x\a.zip".
			return path.Replace('/', '\\');
		}

		static string ReadText(FolderListingBase fs, string path) {
			// Works for any listing, zip or folder, because it reads through the listing's own
			// Open.
			using (StreamReader reader = new StreamReader(fs.Open(path, FileMode.Open, FileAccess.Read)))
				return reader.ReadToEnd();
		}

		[Fact]
		public void AnyFolderWorksThroughZipsAndFoldersChosenByTheFirstPath() {
			string dir = Windows(NewFolder()), zip = dir + "\\a.zip";
			AnyFolder any = new AnyFolder();
			// Creating a file under a path that runs through a.zip makes AnyFolder treat that
			// archive as its zip, as IsZip then shows.
			using (StreamWriter writer = new StreamWriter(any.Open(zip + "\\sub\\f.txt", FileMode.Create)))
				writer.Write("data");
			Assert.True(any.IsZip());
			Assert.Equal("data", ReadText(any, zip + "\\sub\\f.txt"));
			any.CreateFolder(zip + "\\empty");
			Assert.True(any.FolderExists(zip + "\\empty"));
			// PathRelative drops the zip's own path, and the separators are normalized before
			// comparing.
			Assert.Equal("sub\\f.txt", any.PathRelative(zip + "\\sub\\f.txt").Replace('/', '\\'));
			// After Close(true), IsInitialized is false, yet GetFileList(zip) can still read the
			// saved archive.
			any.Close(true);

			Assert.False(any.IsInitialized);
			Assert.Equal(new[] { Path.Combine("sub", "f.txt") }, any.GetFileList(zip));
			string temp = null;
			// temp goes in null and comes back as the folder the file was extracted to, under its
			// own file name.
			string extracted = any.ExtractAsTemporary(ref temp, zip + "\\sub\\f.txt");
			Assert.Equal(Path.Combine(temp, "f.txt"), extracted);
			Assert.True(AnyFolder.LocalFolderInstance.FileExists(extracted));
			// DeleteZip removes the archive file from disk.
			any.DeleteZip();
			Assert.False(File.Exists(Path.Combine(dir.Replace('\\', '/'), "a.zip")));

			// Looking a file up inside a zip that does not exist returns false, and IsZip then
			// reports false.
			Assert.False(any.FileExists(dir + "\\missing.zip\\f.txt"));
			Assert.False(any.IsZip());
		}

		[Fact]
		public void FSUtilsStaticCallsCopyAndCompare() {
			string dir = NewFolder(), src = NewSource(dir), zip = Windows(Path.Combine(dir, "out.zip"));
			FSUtils.UseGUI = false;
			// The zip is opened with OpenOrCreate, so the copies below can write into a new
			// archive.
			AnyFolder infs = new AnyFolder(src, FileMode.Open), outfs = new AnyFolder(zip, FileMode.OpenOrCreate);
			Assert.True(FSUtils.CopyFiles(infs, outfs, src, zip + "\\copy"));
			Assert.True(FSUtils.CopyFiles(infs, outfs, new List<string> { "a.txt" }, src, zip + "\\one"));
			// Copies on the underlying listings; only b.log matches "*.log", and it lands under
			// "flat".
			Assert.True(FSUtils.CopyFiles(infs.fs, outfs.fs, "*.log", null, "flat", true));
			// Save writes the archive, which ZipFolder then reads back from disk.
			outfs.Save();
			ZipFolder saved = new ZipFolder(zip, FileMode.Open);
			// The expected order follows the three copies rather than an alphabetical sort, and
			// the hidden file is included.
			Assert.Equal(new[] { "copy/.h.txt", "copy/a.txt", "copy/b.log", "copy/sub/c.txt", "one/a.txt", "flat/b.log" },
				saved.GetFileList().Select(f => f.Replace('\\', '/')));
			Assert.True(FSUtils.AreFileAttributesIdentical(infs.fs, saved, "sub/c.txt", "copy/sub/c.txt"));

			Assert.True(FSUtils.CopyFile(saved, LocalFolder.Instance, "copy/sub/c.txt", Path.Combine(dir, "c.txt")));
			Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "c.txt")));
			// PathRebase swaps the leading folder ("sub/c.txt" becomes "x/c.txt"), while
			// PathAddFront prefixes it ("x/sub/c.txt").
			Assert.Equal(new[] { Path.Combine("x", "c.txt") }, FSUtils.PathRebase(new List<string> { Path.Combine("sub", "c.txt") }, "x"));
			Assert.Equal(new[] { Path.Combine("x", "sub", "c.txt") }, FSUtils.PathAddFront(new List<string> { Path.Combine("sub", "c.txt") }, "x"));
			string mainDir = "unchanged";
			Assert.Same(FSUtils.bootfromfs, FSUtils.GetExeFolder(ref mainDir));
			Assert.True(FSUtils.bootfromfs.FolderExists(""));
		}

		[Fact]
		public void AFailedCopyIsRolledBack() {
			string dir = NewFolder(), src = NewSource(dir), dst = Path.Combine(dir, "dst");
			// A folder named c.txt blocks copying the file c.txt, so the copy fails.
			Directory.CreateDirectory(Path.Combine(dst, "sub", "c.txt"));
			FSUtils.UseGUI = false;
			Assert.False(FSUtils.CopyFiles(new LocalFolder(src), new LocalFolder(dst)));
			// The folders stay, but no file is left: whatever was copied before the failure has
			// been removed.
			Assert.Equal(new[] { "sub", Path.Combine("sub", "c.txt") }, new LocalFolder(dst).GetFolderList());
			Assert.Empty(new LocalFolder(dst).GetFileList());
		}

		[Fact]
		public void FolderAndZipListTheSameWay() {
			string dir = NewFolder(), src = NewSource(dir), zip = Path.Combine(dir, "src.zip");
			Assert.Equal(0, Run(dir, "/c", "src", "src.zip").Code);
			foreach (FolderListingBase fs in new FolderListingBase[] { new LocalFolder(src), new ZipFolder(zip, FileMode.Open) }) {
				// "current" lists only the given folder, so sub/c.txt is left out while the hidden
				// .h.txt is kept.
				Assert.Equal(new[] { ".h.txt", "a.txt" }, fs.GetFileList("", "*.txt", "current"));
				Assert.Equal(new[] { "a.txt", "b.log", Path.Combine("sub", "c.txt") }, fs.GetFileList("", "*", "nohidden"));
				Assert.Equal(new[] { "c.txt" }, fs.GetFileList("sub"));
				// A folder that does not exist gives an empty list.
				Assert.Empty(fs.GetFileList("none"));
				// Only sub is listed; "empty" is created afterwards.
				Assert.Equal(new[] { "sub" }, fs.GetFolderList());
				Assert.False(fs.IsFolderEmpty("sub"));
				fs.CreateFolder("empty");
				Assert.True(fs.IsFolderEmpty("empty"));
				// "alpha" is 5 bytes.
				Assert.Equal(5, fs.GetAttributes("a.txt", "size").Size);
			}
			// Opening a zip that does not exist with FileMode.Open throws.
			Assert.Throws<FileNotFoundException>(() => new ZipFolder(Path.Combine(dir, "none.zip"), FileMode.Open));
			Assert.False(ZipFolder.IsZipFile(Path.Combine(src, "a.txt")));
		}
	}
}
