/*
 * Integration tests that run the program as a separate process and check its exit code and the
 * files it leaves behind. MakeExplorer compiles a small vdc-explorer.exe and vm-viewer.dll from
 * the source constants. When run, the explorer writes its arguments and the viewer's answer to
 * explorer.out and exits with 7. This lets a test see that it ran, with which arguments, and
 * whether its DLLs travelled with it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static FSUtilsNS.Tests.TestHelpers;

namespace FSUtilsNS.Tests {
	/// <summary>Plug-in storage, boot and /vdc, with small programs the tests build.</summary>
	public class BootJobTests {
		/// <summary>
		/// The answer names native.dll only when that file sits beside the loaded assembly, showing
		/// that the DLL was copied or extracted along with it.
		/// </summary>
		const string ViewerSource = @"using System.IO;
public static class Viewer {
	public static string Name() {
		string dir = Path.GetDirectoryName(typeof(Viewer).Assembly.Location);
		return ""viewer"" + (File.Exists(Path.Combine(dir, ""native.dll"")) ? "" beside native.dll"" : """");
	}
}";
		/// <summary>
		/// args[0] is the exe path and is skipped. Exit code 7 tells the explorer's result apart
		/// from the program's own 0.
		/// </summary>
		const string ExplorerSource = @"using System;
using System.IO;
public static class Explorer {
	static int Main() {
		string[] args = Environment.GetCommandLineArgs();
		File.WriteAllText(""explorer.out"", string.Join("" "", args, 1, args.Length - 1) + ""|"" + Viewer.Name());
		return 7;
	}
}";

		/// <summary>folder/64bit with vdc-explorer.exe, the vm-viewer.dll it uses, a native DLL and the features file.</summary>
		static string MakeExplorer(string folder) {
			string bin = Path.Combine(folder, "64bit");
			Directory.CreateDirectory(bin);
			Compile(Path.Combine(bin, "vm-viewer.dll"), ViewerSource);
			Compile(Path.Combine(bin, "vdc-explorer.exe"), ExplorerSource, Path.Combine(bin, "vm-viewer.dll"));
			// These 14 bytes are shorter than offset 0x3c, so IsILOnly fails its first read and
			// counts the file as native.
			Write(bin, "native.dll", "not a PE image");
			Write(bin, "ApplicationFeaturesBeldalio.xml", "<features/>");
			return bin;
		}

		[Fact]
		public void PluginStorageServesAsInputAndOutput() {
			string dir = NewFolder();
			NewSource(dir);
			// The plug-in is a plain LocalFolder, so whatever is copied through it ends up in real
			// folders the test can read.
			Compile(Path.Combine(dir, "myfs.dll"), "namespace Ext { public class MyFs : FSUtilsNS.LocalFolder { public MyFs(string root) : base(root) { } } }", Exe);
			Assert.Equal(0, Run(dir, "/c", "myfs://src", "out.zip").Code);
			Assert.Equal(0, Run(dir, "/c", "out.zip", "myfs://dst").Code);
			Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "dst/sub/c.txt")));
		}

		[Fact]
		public void BootStartsTheExplorerBesideTheExeWithTheOtherArguments() {
			string app = NewFolder(), work = NewFolder();
			MakeExplorer(app);
			var r = RunExe(InstallProgram(app), work, "/c", "/boot", "x", "y");
			Assert.Equal(0, r.Code);
			string output = Path.Combine(work, "explorer.out");
			// The boot returns without waiting for the explorer, so the test polls up to 200 times
			// 50 ms for the output. It then waits a little longer so the file is fully written.
			for (int i = 0; i < 200 && !File.Exists(output); i++)
				System.Threading.Thread.Sleep(50);
			System.Threading.Thread.Sleep(200);
			// /boot is consumed; the other arguments reach the explorer in order.
			Assert.Equal("/c x y|viewer beside native.dll", File.ReadAllText(output));
		}

		[Fact]
		public void BootRunsTheExplorerFromItsOwnSelfExtractingExe() {
			string dir = NewFolder(), boot = NewFolder();
			MakeExplorer(Path.Combine(dir, "pack"));
			File.Delete(Path.Combine(dir, "pack/64bit/ApplicationFeaturesBeldalio.xml"));
			// The zip is made self-extracting with the program as stub, then copied over the
			// installed boot.exe, so the program boots from its own archive.
			Assert.Equal(0, Run(dir, "/c", "pack", "boot.zip", "/sfx", Exe).Code);
			string exe = InstallProgram(boot, "boot.exe");
			File.Copy(Path.Combine(dir, "boot.zip"), exe, true);

			var r = RunExe(exe, boot, "/c", "a", "b");
			// 7 is the explorer's exit code, passed back through the program.
			Assert.Equal(7, r.Code);
			// vm-viewer.dll was loaded from a temporary folder, the native DLL beside it.
			Assert.Equal("/c a b|viewer beside native.dll", File.ReadAllText(Path.Combine(boot, "explorer.out")));
		}

		[Fact]
		public void VdcCopiesTheExplorerWithItsFilesIntoTheCurrentFolder() {
			string app = NewFolder(), work = NewFolder();
			MakeExplorer(app);
			Assert.Equal(0, RunExe(InstallProgram(app), work, "/c", "/vdc", "My.exe").Code);
			// The listing is sorted without regard to case, so this order holds.
			Assert.Equal(new[] { "ApplicationFeaturesBeldalio.xml", "My.exe", "native.dll", "vm-viewer.dll" },
				new LocalFolder(work).GetFileList());

			Assert.Equal(7, RunExe(Path.Combine(work, "My.exe"), work, "z").Code);
			Assert.Equal("z|viewer beside native.dll", File.ReadAllText(Path.Combine(work, "explorer.out")));
		}

		[Fact]
		public void GetNativeDllsListsWhatCannotLoadFromBytes() {
			string dir = NewFolder();
			string bin = MakeExplorer(dir);
			Write(bin, "deep/other.dll", "native too");
			AnyFolder fs = new AnyFolder(dir, FileMode.Open);

			List<string> dlls = new List<string>();
			VdcExplorerCopier.GetNativeDlls(fs, "64bit", ref dlls, false, false);
			// Without managed DLLs and without recursion, only native.dll qualifies: vm-viewer.dll
			// is IL only and deep/other.dll lies below.
			Assert.Equal(new[] { "native.dll" }, dlls);

			VdcExplorerCopier.GetNativeDlls(fs, "64bit", ref dlls, true, true);
			// The second call keeps native.dll once and adds the other two in listing order after
			// it.
			Assert.Equal(new[] { "native.dll", Path.Combine("deep", "other.dll"), "vm-viewer.dll" }, dlls);
		}
	}
}
