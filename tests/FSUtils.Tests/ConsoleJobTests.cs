/*
 * These tests run the built program as a separate mono process through Run, with the "/c" switch.
 * Each test works in a fresh temporary folder seeded by NewSource with a.txt, b.log, sub/c.txt and
 * a hidden .h.txt. It then checks the exit code, the console output and the files that end up in a
 * zip or folder. Several tests chain runs, such as compress, then extract, then sync, so each
 * later step works on what the earlier run wrote.
 */
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;
using static FSUtilsNS.Tests.TestHelpers;

namespace FSUtilsNS.Tests {
	/// <summary>The program's jobs run from the console (/c), as a user runs them.</summary>
	public class ConsoleJobTests {
		/// <summary>
		/// Lists only file entries, skipping directory entries, sorted by name, so results can be
		/// compared as arrays; names keep the '/' separators the asserts expect.
		/// </summary>
		static string[] Entries(string zip) {
			using (ZipFile z = ZipFile.Read(zip))
				return z.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).OrderBy(n => n).ToArray();
		}

		static string[] Files(string folder) {
			// Cutting folder.Length + 1 characters removes the folder and its separator, so
			// "…/src/sub/c.txt" becomes "sub/c.txt"; folder must not end with a separator.
			return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(n => n).ToArray();
		}

		[Fact]
		public void CompressesAFolderWithItsOptions() {
			string dir = NewFolder();
			NewSource(dir);
			// /savein pre stores entries under "pre/", /opt nohidden drops .h.txt, /time prints
			// "Used time: " and /v prints "Copying ".
			var r = Run(dir, "/c", "src", "out.zip", "/mx9", "/savein", "pre", "/opt", "nohidden", "/time", "/v");
			Assert.Equal(0, r.Code);
			Assert.Contains("Used time: ", r.Output);
			Assert.Contains("Copying ", r.Output);
			// Three entries, not four: the hidden .h.txt is left out.
			Assert.Equal(new[] { "pre/a.txt", "pre/b.log", "pre/sub/c.txt" }, Entries(Path.Combine(dir, "out.zip")));
			using (ZipFile z = ZipFile.Read(Path.Combine(dir, "out.zip")))
				Assert.Equal(CompressionMethod.Deflate, z["pre/a.txt"].CompressionMethod);
		}

		[Fact]
		public void CopiesOnlyMatchingFiles() {
			string dir = NewFolder();
			NewSource(dir);
			// The wildcard matches only inside sub, and c.txt is stored at the archive root
			// without the "sub/" prefix.
			Assert.Equal(0, Run(dir, "/c", "src\\sub\\*.txt", "txts.zip").Code);
			Assert.Equal(new[] { "c.txt" }, Entries(Path.Combine(dir, "txts.zip")));
		}

		[Fact]
		public void ExtractsAndSyncsSkippingUpToDateFiles() {
			string dir = NewFolder(), src = NewSource(dir), dst = Path.Combine(dir, "dst");
			Run(dir, "/c", "src", "out.zip");
			// With a folder as the target the zip is extracted, hidden .h.txt included, so both
			// trees list the same names.
			Assert.Equal(0, Run(dir, "/c", "out.zip", "dst").Code);
			Assert.Equal(Files(src), Files(dst));
			Assert.Equal("charlie", File.ReadAllText(Path.Combine(dst, "sub/c.txt")));
			// Nothing changed since the last run, so all four extracted files are reported as up
			// to date.
			Assert.Contains("4 files are up-to-date", Run(dir, "/c", "out.zip", "dst").Output);

			File.Delete(Path.Combine(src, "b.log"));
			Write(src, "a.txt", "changed");
			// /fullsync replaces the changed a.txt and deletes b.log from dst because it is gone
			// from src.
			Assert.Equal(0, Run(dir, "/c", "src", "dst", "/fullsync").Code);
			Assert.Equal("changed", File.ReadAllText(Path.Combine(dst, "a.txt")));
			Assert.False(File.Exists(Path.Combine(dst, "b.log")));
		}

		[Fact]
		public void CopiesTheFilesAndFoldersOfAList() {
			string dir = NewFolder(), src = NewSource(dir);
			// One list line is a bare folder path and the other is a file path in double quotes;
			// both are accepted.
			File.WriteAllLines(Path.Combine(dir, "list.txt"), new[] { Path.Combine(src, "sub"), "\"" + Path.Combine(src, "a.txt") + "\"" });
			Assert.Equal(0, Run(dir, "/c", "@list.txt", "out.zip").Code);
			// The listed folder keeps its own name ("sub/c.txt"), while the listed file lands at
			// the root.
			Assert.Equal(new[] { "a.txt", "sub/c.txt" }, Entries(Path.Combine(dir, "out.zip")));
		}

		[Fact]
		public void WritesASelfExtractingFileThatStillReadsAsAZip() {
			// The stub's four bytes "STUB" stand in for the head of a self-extracting file.
			string dir = NewFolder(), src = NewSource(dir), stub = Write(dir, "stub.exe", "STUB");
			// An .exe name takes the stub as a .zip name does.
			foreach (string name in new[] { "out.zip", "out.exe" }) {
				Assert.Equal(0, Run(dir, "/c", "src", name, "/sfx", stub).Code);
				string sfx = Path.Combine(dir, name);
				// The first four bytes equal the stub, so the stub is written in front of the
				// archive.
				Assert.Equal("STUB", new string(File.ReadAllBytes(sfx).Take(4).Select(b => (char)b).ToArray()));
				Assert.True(ZipFolder.IsZipFile(sfx));
				Assert.Contains(Path.Combine("sub", "c.txt"), new ZipFolder(sfx, FileMode.Open).GetFileList());
				// Replacing '.' gives the target folder "out_zip" or "out_exe", and extracting it
				// must give back the source tree.
				Assert.Equal(0, Run(dir, "/c", name, name.Replace('.', '_')).Code);
				Assert.Equal(Files(src), Files(Path.Combine(dir, name.Replace('.', '_'))));
			}
		}

		[Fact]
		public void ProtectsEntriesWithTheSimplePassword() {
			string dir = NewFolder();
			NewSource(dir);
			// /pwd with no value protects every file entry.
			Assert.Equal(0, Run(dir, "/c", "src", "out.zip", "/pwd").Code);
			using (ZipFile z = ZipFile.Read(Path.Combine(dir, "out.zip")))
				Assert.All(z.Entries.Where(e => !e.IsDirectory), e => Assert.True(e.UsesEncryption));
			// /pwd placed before the paths also works when extracting, and the text reads back as
			// written.
			Assert.Equal(0, Run(dir, "/c", "/pwd", "out.zip", "dst").Code);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "dst/a.txt")));
		}

		[Fact]
		public void UninstallDeletesIdenticalFilesAndEmptiedFolders() {
			// Only sub/c.txt and sub/deeper/d.txt stay, so an unchanged install leaves every
			// folder empty once the files go.
			string dir = NewFolder(), src = NewSource(dir), app = Path.Combine(dir, "app");
			File.Delete(Path.Combine(src, "a.txt"));
			File.Delete(Path.Combine(src, "b.log"));
			File.Delete(Path.Combine(src, ".h.txt"));
			Write(src, "sub/deeper/d.txt", "delta");
			Run(dir, "/c", "src", "in.zip");
			Run(dir, "/c", "in.zip", "app");
			Assert.Equal(0, Run(dir, "/c", "/delete", "in.zip", "app").Code);
			// Every installed file matches the zip, so the emptied folders go too, app itself
			// included.
			Assert.False(Directory.Exists(app));

			Run(dir, "/c", "in.zip", "app");
			Write(app, "sub/c.txt", "edited");
			Write(app, "mine.txt", "kept");
			Run(dir, "/c", "/delete", "in.zip", "app");
			// The edited c.txt and the unlisted mine.txt stay, which keeps sub; d.txt and the
			// emptied "deeper" are removed.
			Assert.Equal(new[] { "mine.txt", Path.Combine("sub", "c.txt") }, Files(app));
		}

		[Fact]
		public void TargetExistsEndsAtOnceWhenTheTargetIsMissing() {
			string dir = NewFolder();
			NewSource(dir);
			// A missing target is not an error: the exit code is 0 and nothing is created.
			Assert.Equal(0, Run(dir, "/c", "/targetexists", "src", "dst").Code);
			Assert.False(Directory.Exists(Path.Combine(dir, "dst")));
			Directory.CreateDirectory(Path.Combine(dir, "dst"));
			Run(dir, "/c", "/targetexists", "src", "dst");
			Assert.True(File.Exists(Path.Combine(dir, "dst/a.txt")));
		}

		[Fact]
		public void ReportsUsageAndInputErrors() {
			string dir = NewFolder();
			// A single argument gives exit code 2 and the usage line.
			var r = Run(dir, "/c", "only-one");
			Assert.Equal(2, r.Code);
			Assert.Contains("Usage: FSUtils <in> <out> <flags>", r.Output);

			// An input that does not exist gives exit code 3.
			r = Run(dir, "/c", "missing", "out.zip");
			Assert.Equal(3, r.Code);
			Assert.Contains("Input file or folder not found", r.Output);

			// A prefix before "://" that the program does not know gives exit code 2, and the
			// output zip is not written.
			r = Run(dir, "/c", "nosuch://x", "out.zip");
			Assert.Equal(2, r.Code);
			Assert.Contains("Unknown media specified: 'nosuch'", r.Output);
			Assert.False(File.Exists(Path.Combine(dir, "out.zip")));
		}
	}
}
