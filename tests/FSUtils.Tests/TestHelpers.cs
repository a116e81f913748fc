using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FSUtilsNS;
using Xunit;

// The program keeps its settings in static fields: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FSUtilsNS.Tests {
	public static class TestHelpers {
		public static readonly string BinFolder = Path.GetDirectoryName(typeof(FSUtils).Assembly.Location);
		public static readonly string Exe = Path.Combine(BinFolder, "FSUtils.exe");

		public static string NewFolder() {
			string folder = Path.Combine(Path.GetTempPath(), "fsutils-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string Write(string folder, string name, string text) {
			string path = Path.Combine(folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// dir/src with a.txt, b.log, sub/c.txt and a hidden .h.txt. The program takes names
		/// starting with '/' for switches, so runs name it relative to dir.
		/// </summary>
		public static string NewSource(string dir) {
			string src = Path.Combine(dir, "src");
			Write(src, "a.txt", "alpha");
			Write(src, "b.log", "bravo");
			Write(src, "sub/c.txt", "charlie");
			Write(src, ".h.txt", "hidden");
			return src;
		}

		/// <summary>Runs a program the way a user does: mono, MONO_IOMAP=all, in folder cwd.</summary>
		public static (int Code, string Output) RunExe(string exe, string cwd, params string[] args) {
			ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) {
				WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(info)) {
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return ((sbyte)p.ExitCode, output);
			}
		}

		public static (int Code, string Output) Run(string cwd, params string[] args) {
			return RunExe(Exe, cwd, args);
		}

		/// <summary>Copies the program with what it needs beside it into folder.</summary>
		public static string InstallProgram(string folder, string exeName = "FSUtils.exe") {
			foreach (string file in new[] { "DotNetZip.dll", "libfsutilsnative.so" })
				File.Copy(Path.Combine(BinFolder, file), Path.Combine(folder, file));
			File.Copy(Exe + ".config", Path.Combine(folder, exeName + ".config"));
			string exe = Path.Combine(folder, exeName);
			File.Copy(Exe, exe, true);
			return exe;
		}

		public static void Compile(string output, string source, params string[] references) {
			CompilerParameters options = new CompilerParameters(references.Concat(new[] { "System.dll" }).ToArray(), output) {
				GenerateExecutable = output.EndsWith(".exe")
			};
			CompilerResults result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, source);
			Assert.False(result.Errors.HasErrors, string.Join("\n", result.Output.Cast<string>()));
		}

		/// <summary>Runs action on a thread of its own that can hold windows.</summary>
		public static void RunOnUiThread(Action action) {
			Exception error = null;
			Thread thread = new Thread(() => {
				try {
					action();
				} catch (Exception e) {
					error = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(60000), "the window did not close");
			if (error != null)
				throw new Exception("UI thread failed", error);
		}

		/// <summary>Resets the program's static settings that a test changed.</summary>
		public static void ResetProgram() {
			FSUtils.progress = null;
			FSUtils.fileReplacePrompt = null;
			FSUtils.UseGUI = false;
			ZipFolder.bSimplePasswordProtectAllFiles = false;
		}
	}
}
