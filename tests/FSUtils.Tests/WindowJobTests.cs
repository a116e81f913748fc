/*
 * These tests drive the progress window in two ways. Some start the exe without "/c", and others
 * call LMain in-process on an STA thread through RunOnUiThread. A cancel is made by clicking the
 * window's Cancel button through Invoke, on the thread that owns the window. Tests that set
 * FSUtils' static fields (fileReplacePrompt, progress, UseGUI) reset them in a finally block with
 * ResetProgram, so the next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MWA.Progress;
using Xunit;
using static FSUtilsNS.Tests.TestHelpers;

namespace FSUtilsNS.Tests {
	/// <summary>The progress window's jobs; they need an X display (xvfb-run).</summary>
	public class WindowJobTests {
		[Fact]
		public void TheWindowCopiesWhatTheConsoleCopies() {
			string dir = NewFolder(), src = NewSource(dir);
			File.WriteAllLines(Path.Combine(dir, "list.txt"), new[] { Path.Combine(src, "sub"), Path.Combine(src, "a.txt") });
			// Without "/c" the same arguments run with the window, and the listing must equal the
			// console run's.
			Assert.Equal(0, Run(dir, "@list.txt", "window.zip").Code);
			Assert.Equal(0, Run(dir, "/c", "@list.txt", "console.zip").Code);
			Assert.Equal(new ZipFolder(Path.Combine(dir, "console.zip"), FileMode.Open).GetFileList(),
				new ZipFolder(Path.Combine(dir, "window.zip"), FileMode.Open).GetFileList());

			Assert.Equal(0, Run(dir, "window.zip", "out").Code);
			Assert.Equal("charlie", File.ReadAllText(Path.Combine(dir, "out/sub/c.txt")));
		}

		/// <summary>Runs LMain with the window, cancelled from the worker's first call of fileReplacePrompt, before any file is copied.</summary>
		static FSUtils.EResultCode CopyCancelledInTheWindow(string dir, params string[] args) {
			bool bCancelled = false;
			// The worker calls this prompt when a target file already exists; only the first call
			// clicks Cancel, and every call answers DoFileReplace.
			FSUtils.fileReplacePrompt = (source, target, sourceAttr, targetAttr, infs, outfs) => {
				ProgressWindow window = (ProgressWindow)FSUtils.progress;
				if (!bCancelled) {
					// Invoke needs the window's handle, so the call waits until the handle exists.
					while (!window.IsHandleCreated)
						Thread.Sleep(10);
					// Single requires exactly one button labelled "Cancel".
					window.Invoke((MethodInvoker)(() => window.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick()));
					bCancelled = true;
				}
				return FSUtils.FileReplaceAction.DoFileReplace;
			};
			FSUtils.EResultCode result = FSUtils.EResultCode.eSuccess;
			try {
				// LMain resolves the relative paths in args against the current directory.
				Environment.CurrentDirectory = dir;
				// RunOnUiThread waits up to 60 seconds and rethrows any exception from the thread.
				RunOnUiThread(() => result = new FSUtils().LMain(args));
			} finally {
				ResetProgram();
			}
			return result;
		}

		[Fact]
		public void CancelInTheWindowRollsTheCopyBackAndReturns4() {
			string dir = NewFolder(), dst = Path.Combine(dir, "dst");
			NewSource(dir);
			// The worker asks whether to replace a.txt: the user cancels in the window meanwhile.
			Write(dst, "a.txt", "older");
			// The existing a.txt triggers the prompt, so the cancel comes before b.log or sub is
			// copied.
			Assert.Equal(FSUtils.EResultCode.eErrAborted, CopyCancelledInTheWindow(dir, "/ui", "src", "dst"));
			Assert.False(File.Exists(Path.Combine(dst, "b.log")));
			Assert.False(Directory.Exists(Path.Combine(dst, "sub")));

			// The rollback deletes only what the copy made: files the target held before stay.
			foreach (string name in new[] { "b.log", "sub/c.txt", ".h.txt" })
				Write(dst, name, "older");
			Assert.Equal(FSUtils.EResultCode.eErrAborted, CopyCancelledInTheWindow(dir, "/ui", "src", "dst"));
			// The four files written beforehand are all still there.
			Assert.Equal(4, Directory.GetFiles(dst, "*", SearchOption.AllDirectories).Length);
		}

		[Fact]
		public void CancelDuringTheSaveWritesNoArchiveAndReturns4() {
			string dir = NewFolder();
			// Twenty files of 3,000,000 random bytes each, made from a fixed seed.
			byte[] bytes = new byte[3000000];
			Random random = new Random(1);
			for (int i = 0; i < 20; i++) {
				random.NextBytes(bytes);
				File.WriteAllBytes(Write(dir, "big/f" + i + ".bin", ""), bytes);
			}
			// The user cancels once the archive is being written: its temporary file stands beside it.
			ThreadPool.QueueUserWorkItem(o => {
				// Polls every 10 ms, up to 6000 times (60 seconds), until a file appears directly
				// in dir; "big" is a folder, so the first such file belongs to the archive being
				// written.
				for (int i = 0; i < 6000 && Directory.GetFiles(dir).Length == 0; i++)
					Thread.Sleep(10);
				ProgressWindow window = FSUtils.progress as ProgressWindow;
				// If no progress window is set by then, the null check skips the click.
				window?.Invoke((MethodInvoker)(() => window.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick()));
			});
			FSUtils.EResultCode result = FSUtils.EResultCode.eSuccess;
			try {
				Environment.CurrentDirectory = dir;
				RunOnUiThread(() => result = new FSUtils().LMain(new[] { "/ui", "big", "big.zip", "/mx9" }));
			} finally {
				ResetProgram();
			}
			Assert.Equal(FSUtils.EResultCode.eErrAborted, result);
			// Neither the archive nor its temporary file is left in dir.
			Assert.Empty(Directory.GetFiles(dir));
		}

		[Fact]
		public void AsyncCopyFilesCopiesWithTheWindowOverTheCallersForm() {
			string src = NewSource(NewFolder()), dst = NewFolder();
			List<bool> results = new List<bool>();
			try {
				RunOnUiThread(() => {
					Form form = new Form();
					form.Shown += (s, e) => {
						// Called from Shown, so the caller's form is already on screen when the
						// copy starts.
						results.Add(FSUtils.asyncCopyFiles(form, "Copying ", "to the target", new LocalFolder(src), new LocalFolder(dst)));
						// Up to date: the window ends before it begins, and closes all the same.
						results.Add(FSUtils.asyncCopyFiles(form, "Copying ", "to the target", new LocalFolder(src), new LocalFolder(dst)));
						// Closing the form ends Application.Run.
						form.Close();
					};
					Application.Run(form);
					// No progress window is left open after either call.
					Assert.Empty(Application.OpenForms.OfType<ProgressWindow>());
				});
			} finally {
				ResetProgram();
			}
			Assert.Equal(new[] { true, true }, results);
			Assert.Equal("charlie", File.ReadAllText(Path.Combine(dst, "sub/c.txt")));
		}
	}
}
