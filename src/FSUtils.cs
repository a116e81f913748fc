/*
 * Copies, synchronises and removes files between two folder-like stores (local folders, zip
 * archives or FolderListingBase types loaded from plugin DLLs). The same program also acts as a
 * bootstrap that starts another executable found next to or inside its own executable. Main picks
 * the boot source, then launches or loads that bootstrap, copies VdcExplorer files, or hands the
 * arguments to LMain. LMain opens the input and output stores through ProbeFileFormat and GetFS
 * and runs CopyFiles or DeleteFiles, either directly on the console or on a thread-pool worker
 * behind a ProgressWindow. Copy state lives in static fields (progress, bAborted, the byte
 * counters, UseGUI) shared by every copy call, and errors go through MsgBox to the progress
 * window, a message box or the console.
 */
namespace FSUtilsNS {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows.Forms;
	using FlexibleMessageBoxNS;
	using MWA.Progress;
using Ionic.Zlib;

	public class FSUtils {

		/// <summary>
		/// Progress sink shared by all static copy and report methods; when non-null, MsgBox routes
		/// through it and CopyFiles feeds it byte counts and polls its IsAborting flag.
		/// </summary>
		public static IProgressCallback progress = null;
		public delegate bool RetryProcDelegate(string val);
		/// <summary>
		/// Set on the first ProgressReport call together with progressStart; nothing shown resets
		/// it, so only the first second after that call is suppressed.
		/// </summary>
		private static bool progressStarted = false;
		/// <summary>
		/// Set once any percentage has been written; ProgressReportEnd then closes the console's
		/// carriage-return progress line with a newline.
		/// </summary>
		private static bool progressReported = false;
		private static DateTime progressStart;
		private static bool bVerbose = false;
		private static bool bShowMessageWhenNoAction = true;
		/// <summary>
		/// Cleared at the start of each CopyFiles run and set by HandleException, cancellation, and
		/// close or attribute failures; CopyFile and CopyFiles test it to stop and to decide on
		/// rollback.
		/// </summary>
		private static bool bAborted = false;
		/// <summary>
		/// Byte totals for the current CopyFiles run. A file may be counted up to three times in
		/// the total when the stores transfer data on open or close.
		/// </summary>
		public static long lTotalBytesToCopy = 0;
		public static long lBytesCopied = 0;

		/// <summary>
		/// Answer from fileReplacePrompt for one existing target that differs from its source:
		/// replace it, skip it, or stop the whole copy.
		/// </summary>
		public enum FileReplaceAction { DoFileReplace, DontCopyFile, DoCancelFileCopying }

		/// <summary>
		/// Values returned by LMain and passed on by Main as the process exit code.
		/// </summary>
		public enum EResultCode {
			eSuccess = 0,
			eErrInvalidInputParameters = 2,
			eFileOrFolderNotFound = 3,
			eErrAborted = 4,
			eErrCopyFailure = 5
		}

		/// <summary>
		/// Invoked by CopyFiles for each existing target whose timestamp, size or key attributes
		/// differ, and once with null names and attributes after each of its two passes.
		/// </summary>
		public delegate FileReplaceAction delegateFileReplacePrompt(string sourceFileName, string targetFilename, FileOrFolderAttributes sourceattr, FileOrFolderAttributes targetattr, FolderListingBase infs, FolderListingBase outfs);

		public static delegateFileReplacePrompt fileReplacePrompt = null;

		/// <summary>
		/// When false, Print and PrintLine write to the console and MsgBox falls back to console
		/// text; ProbeGUI and the /c and /ui switches set it.
		/// </summary>
		public static bool UseGUI = true;
		private static bool bShowTime=false;
		/// <summary>
		/// Last whole percentage shown; ProgressReport skips repeated values, and
		/// ProgressReportStart resets it to -1 so 0 % can be shown again.
		/// </summary>
		private static int lastProgress = -1;
		/// <summary>
		/// Set by /fullsync; CopyFiles then deletes files in the target folders that have no
		/// counterpart in the target list.
		/// </summary>
		private static bool g_bPerformDelete = false;
		/// <summary>
		/// The store the program was started from: the executable itself when it is a zip archive,
		/// otherwise its folder. LocateFile, AsmLoad and GetExeFolder search it.
		/// </summary>
		public static AnyFolder bootfromfs = new AnyFolder();
		/// <summary>
		/// Subfolders of bootfromfs that LocateFile searches in order, filled by Main according to
		/// process bitness.
		/// </summary>
		public static List<string> ScanSubFolders = new List<string>();
		/// <summary>
		/// Passed by reference to ExtractAsTemporary; extracted native DLLs, PDBs and the main DLL
		/// are placed here.
		/// </summary>
		public static string tempFolder = null;
		/// <summary>
		/// When set, GetExeFolder uses it instead of the executable's folder for a newly created
		/// local store.
		/// </summary>
		public static string applicationFolder = null;

		private enum EPeformOperation {eCopy,eDelete}
		/// <summary>
		/// Chosen by the /delete switch in LMain and read by LMain and DoLongOperation to run
		/// DeleteFiles instead of CopyFiles.
		/// </summary>
		private EPeformOperation operation = EPeformOperation.eCopy;

		/// <summary>
		/// Called with nCmdShow 0 (SW_HIDE) to hide the process's own window before a GUI is shown.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, [In]int nCmdShow);

		[DllImport("user32.dll")]
		private static extern IntPtr GetActiveWindow();

		[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
		public static extern IntPtr GetForegroundWindow();

		/// <summary>
		/// Returns a copy of names filtered against compareTo by exact, case-sensitive equality:
		/// with bGetNonExistant true the entries absent from compareTo remain, otherwise the ones
		/// present. Example: compareTo [a, b] and names [a, c] give [c], or [a] when false. j steps
		/// back after each RemoveAt so the next entry is not skipped.
		/// </summary>
		private static List<string> GetChanges(List<string> compareTo, List<string> names, bool bGetNonExistant = true) {
			List<string> ret = new List<string>(names);

			for (int j = 0; j < ret.Count; j++) {
				bool exists = false;
				foreach (string str in compareTo) {
					if (str == ret[j]) {
						exists = true;
						break;
					}
				}
				if (bGetNonExistant) {
					if (exists) {
						ret.RemoveAt(j);
						j--;
					}

				} else {
					if (!exists) {
						ret.RemoveAt(j);
						j--;
					}
				}

			}


			return ret;
		}
		/// <summary>
		/// Same test as GetChanges, but returns positions in names so CopyFiles can reach the
		/// paired entries in sourceFiles and targetFiles. Example: compareTo [a, b] and names [a,
		/// c] give [1], or [0] when bGetNonExistant is false.
		/// </summary>
		private static List<int> GetChangeIndexes(List<string> compareTo, List<string> names, bool bGetNonExistant = true) {
			List<int> ret = new List<int>(names.Count);

			for (int j = 0; j < names.Count; j++) {
				bool exists = false;
				foreach (string str in compareTo) {
					if (str == names[j]) {
						exists = true;
						break;
					}
				}
				if (bGetNonExistant) {
					if (!exists) {
						ret.Add(j);
					}

				} else {
					if (exists) {
						ret.Add(j);
					}
				}

			}


			return ret;
		}

		/// <summary>
		/// Removes from outfs the files that also exist in infs and still match them (timestamp
		/// within one second, same size, same raw attributes), then prunes folders left empty.
		/// Target files changed since they were copied are kept. Progress begins only when
		/// something will be deleted, and ProgressReportEnd is reached on the normal path.
		/// </summary>
		public void DeleteFiles(FolderListingBase infs, FolderListingBase outfs, string searchPattern) {
			List<string> targetFiles;
			try {
				targetFiles = outfs.GetFileList("", searchPattern).ToList<string>();
			} catch (Exception e) {
				MsgBox("Could not read folder from " + outfs.Id + ": " + e.Message, "Error");
				return;
			}

			List<string> sourceFiles;
			try {
				sourceFiles = infs.GetFileList("", searchPattern).ToList<string>();
			} catch (Exception e) {
				MsgBox("Could not read folder from " + infs.Id + ": " + e.Message, "Error");
				return;
			}


			// Keeps target names that also appear in the source list; these are the candidates for
			// deletion.
			List<string> changesAll = GetChanges(sourceFiles, targetFiles, false);

			for (int j = 0; j < changesAll.Count; j++) {
				string fname = changesAll[j];
				FileOrFolderAttributes sourceattr = infs.GetAttributes(fname, "lastwritetime,size,attributes");
				FileOrFolderAttributes targetattr = outfs.GetAttributes(fname, "lastwritetime,size,attributes");

				// Timestamps count as equal when they differ by less than one second, e.g.
				// 10:00:00.2 and 10:00:00.9. Unlike CopyFiles, the full attribute set must match
				// here.
				if (Math.Abs(sourceattr.LastWriteTime.Subtract(targetattr.LastWriteTime).TotalSeconds) < 1
					&& sourceattr.Size == targetattr.Size
					&& sourceattr.Attributes == targetattr.Attributes) {
					continue; // Well there seems to be similar file at least
				}
				changesAll.RemoveAt(j);
				j--;
			}

			// Start reporting process
			ProgressReportStart(changesAll.Count == 0 ? false : true);

			// Walks the list backwards; a folder is checked for emptiness when the entry at j - 1
			// lies in another folder, or at j == 0.
			for (int j = changesAll.Count - 1; j >= 0; j--) {
				string fname = changesAll[j];
				string folder = Path.GetDirectoryName(fname);

				if (progress != null && progress.IsAborting) break;

				outfs.DeleteFile(fname);

				// Climbs from the file's folder, deleting each empty one until a non-empty folder
				// or the root "" is reached. Example: after removing "a\b\x.txt", "a\b" and then
				// "a" go if they are empty.
				if (j == 0 || folder != Path.GetDirectoryName(changesAll[j - 1])) {
					// This is last for this folder
					for (; folder != ""; folder = Path.GetDirectoryName(folder)) {
						if (!outfs.IsFolderEmpty(folder)) {
							break;
						}

						outfs.DeleteFolder(folder);
					}
				}
				// Progress counts deleted files: with 4 files, j = 3 reports 1 of 4 and j = 0
				// reports 4 of 4.
				ProgressReport("Uninstalling application...", changesAll.Count - j, changesAll.Count);
			}

			// The root itself is removed only for a local folder target; other stores keep "".
			if (outfs is LocalFolder) {
				// If we are deleting empty folders are applicable also for the root folder
				if (outfs.IsFolderEmpty("")) {
					outfs.DeleteFolder("");
				}
			}

			// Ensure we get rid of the progress dialog
			ProgressReportEnd();

		}

		/// <summary>
		/// True only for UnauthorizedAccessException, matched by type name.
		/// </summary>
		static private bool IsExceptionRetriable(Exception ex) {
			if (ex.GetType().Name == "UnauthorizedAccessException") {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Shows the error, sets bAborted and returns true. Callers treat true as giving up, so
		/// each retry loop around it ends after the first failure.
		/// </summary>
		static private bool HandleException(Exception ex, string errInfo) {
			MsgBox(errInfo, "Error");
			bAborted = true;
			return true;
		}

		/// <summary>
		/// Maps each path to SaveToFolder plus its bare file name, dropping source subfolders.
		/// Example: "sub\a.txt" with "out" gives "out\a.txt"; two sources with the same file name
		/// map to the same target.
		/// </summary>
		public static List<string> PathRebase(List<string> sourceFiles, string SaveToFolder) {
			List<string> ret = new List<string>(sourceFiles.Count);

			for (int i = 0; i < sourceFiles.Count; i++) {
				string name = Path.GetFileName(sourceFiles[i]);
				string relPath = Path.Combine(SaveToFolder, name);
				ret.Add(relPath);
			}
			return ret;
		}

		/// <summary>
		/// Keeps the full relative path under SaveToFolder: "sub\a.txt" with "out" gives
		/// "out\sub\a.txt".
		/// </summary>
		public static List<string> PathAddFront(List<string> sourceFiles, string SaveToFolder) {
			List<string> ret = new List<string>(sourceFiles.Count);

			for (int i = 0; i < sourceFiles.Count; i++) {
				string relPath = Path.Combine(SaveToFolder, sourceFiles[i]);
				ret.Add(relPath);
			}
			return ret;
		}

		/// <summary>
		/// Joins each relative name onto sourcePath and targetPath and converts both to paths
		/// relative to their AnyFolder roots. It then copies with an explicit target for each
		/// source, so subfolders are kept.
		/// </summary>
		public static bool CopyFiles(AnyFolder infs, AnyFolder outfs,
			List<string> sourceFilesRelPath, string sourcePath, string targetPath) {
			List<string> sourceFiles = new List<string>(sourceFilesRelPath.Count);
			List<string> SaveAsFiles = new List<string>(sourceFilesRelPath.Count);

			for (int j = 0; j < sourceFilesRelPath.Count; j++) {
				string sourceFilename = Path.Combine(sourcePath, sourceFilesRelPath[j]);
				string destFilename = Path.Combine(targetPath, sourceFilesRelPath[j]);
				sourceFilename = infs.PathRelative(sourceFilename, true);
				destFilename = outfs.PathRelative(destFilename, true);
				sourceFiles.Add(sourceFilename);
				SaveAsFiles.Add(destFilename);
			}

			// Passing both lists bypasses listing and name rebasing inside CopyFiles; the "*"
			// pattern is then only used in messages.
			return CopyFiles(infs.fs, outfs.fs, "*", sourceFiles, null, false
				, SaveAsFiles, "");
		}


		/// <summary>
		/// Lists sourcePath in infs, passing listOpt through to the listing, and copies the result
		/// to the same relative names under targetPath.
		/// </summary>
		public static bool CopyFiles(AnyFolder infs, AnyFolder outfs, string sourcePath, string targetPath, string listOpt="") {

			List<string> sourceFiles = infs.GetFileList(sourcePath, "*", listOpt).ToList<string>();
			return CopyFiles(infs, outfs, sourceFiles, sourcePath, targetPath);
		}

		/// <summary>
		/// Copies a single file with the same up-to-date check, error reporting and attribute
		/// copying as CopyFiles, but without byte progress or rollback. Returns true when the
		/// target was already current or the copy succeeded.
		/// </summary>
		public static bool CopyFile(FolderListingBase infs, FolderListingBase outfs, string sourceFileName, string destFileName) {
			bool succeed = true;

			// Is target file up-to-date? -> Skip
			if (outfs.FileExists(destFileName)) {
				FileOrFolderAttributes sourceattr = infs.GetAttributes(sourceFileName, "lastwritetime,size,attributes");
				FileOrFolderAttributes targetattr = outfs.GetAttributes(destFileName, "lastwritetime,size,attributes");

				// In verbose mode the up-to-date line is printed only when
				// bShowMessageWhenNoAction is false, which /v2 or /file sets.
				if (Math.Abs(sourceattr.LastWriteTime.Subtract(targetattr.LastWriteTime).TotalSeconds) < 1
					&& sourceattr.Size == targetattr.Size
					&& sourceattr.Attributes == targetattr.Attributes) {
					// Well there seems to be similar file at least
					if (bVerbose && !bShowMessageWhenNoAction) {
						PrintLine( "File " + destFileName + " is up-to-date.");
					}
					return true;
				}
			}

			if (bVerbose) {
				string srcFile = PathJoin(infs.FolderName,sourceFileName);
				string destFile = PathJoin(outfs.FolderName,destFileName);

				Print(string.Format("Copying {0} to {1} ... ", srcFile, destFile));
			}

			// Become source file handle
			Stream inf=null;
			// Because HandleException returns true, a failed open leaves this loop with succeed
			// false and no retry.
			while (true) {
				try {
					inf = infs.Open(sourceFileName, FileMode.Open, FileAccess.Read);
				} catch (Exception ex) {
					if (HandleException(ex, "Cannot open input file '" + PathJoin(infs.FolderName,sourceFileName) + "':\n" + ex.Message)) {
						succeed = false;
						break;
					}
					continue;
				}
				break;
			}

			if (!succeed)
				return false;

			// Open target for writing
			Stream outf=null;
			while (true) {
				try {
					outf = outfs.Open(destFileName, FileMode.Create, FileAccess.ReadWrite);
				} catch (Exception ex) {
					string errorMsg = "Cannot create the file '" + PathJoin(outfs.FolderName,destFileName);
					if (ex.GetType() == typeof(UnauthorizedAccessException) && outfs.FolderExists(destFileName))
						errorMsg += "'. A folder with this name already exist.";
					else
						errorMsg += "':\n" + ex.Message;

					if (HandleException(ex, errorMsg)) {
						succeed = false;
						break;
					}
					continue;
				}
				break;
			}

			// The input stream is already open here and must be closed before returning.
			if (!succeed) {
				inf.Close();
				return false;
			}

			// Copies in 8 KB chunks; a read returning 0 ends the loop, and a failed read or write
			// sets succeed to false and stops.
			byte[] buffer = new byte[8192];
			int bytesRead = 0;
			while (true) {
				try {
					bytesRead = inf.Read(buffer, 0, buffer.Length);
				} catch (Exception e) {
					if (HandleException(e, "Failed to read file '" + PathJoin(infs.FolderName,sourceFileName) + "': " + e.Message)) {
						succeed = false;
					} else if (!bAborted) {
						continue;
					}
				}

				if (!succeed || bytesRead <= 0)
					break;

				do {
					try {
						// Write	
						outf.Write(buffer, 0, bytesRead);
						break;
					} catch (Exception e) {
						if (HandleException(e, "Failed to write to file '" + PathJoin(infs.FolderName,destFileName) + "': " + e.Message)) {
							succeed = false;
							break;
						}
					}
				} while (!bAborted);
			}

			try {
				inf.Close();
			} catch (Exception) {
			}

			// Closing the target can still fail because buffered data may be written only then, so
			// that failure counts as a write failure.
			try {
				outf.Close();
			} catch (Exception e) {
				MsgBox("Failed to write to file '" + PathJoin(infs.FolderName,destFileName) + "': " + e.Message, "Error");
				bAborted = true;
				succeed = false;
			}

			if (bVerbose && succeed) {
				PrintLine("ok.");
			}

			// Timestamps and attributes are copied last so that a later run finds the target
			// up-to-date under the one-second check.
			if (succeed) {
				// Get file attributes
				try {
					FileOrFolderAttributes attr = infs.GetAttributes(sourceFileName, "lastaccesstime,creationtime,lastwritetime,attributes");

					outfs.SetAttributes(destFileName, attr);
				} catch (Exception e) {
					MsgBox("Failed to set file attributes '" + PathJoin(infs.FolderName,destFileName) + "': " + e.Message, "Error");
					bAborted = true;
					succeed = false;
				}
			}
			return succeed;
		}

		/// <summary>
		/// Runs the same one-second, size and full-attribute comparison as CopyFile, for a source
		/// and target that may have different names.
		/// </summary>
		public static bool AreFileAttributesIdentical(FolderListingBase infs, FolderListingBase outfs,
			string sourceFileName, string targetFileName) {

			FileOrFolderAttributes sourceattr = infs.GetAttributes(sourceFileName, "lastwritetime,size,attributes");
			FileOrFolderAttributes targetattr = outfs.GetAttributes(targetFileName, "lastwritetime,size,attributes");

			if (Math.Abs(sourceattr.LastWriteTime.Subtract(targetattr.LastWriteTime).TotalSeconds) < 1
				&& sourceattr.Size == targetattr.Size
				&& sourceattr.Attributes == targetattr.Attributes) {
				return true; // Well there seems to be similar file at least
			}
			return false;
		}

		public static bool CopyFiles(FolderListingBase infs, FolderListingBase outfs,
			string searchPattern = "*", List<string> sourceFiles = null, string SaveToFolder = null, bool bCollapseDirs = true,
			List<string> SaveAsFiles = null, string listOpt="") {
			bool SaveNeeded = false;
			return CopyFiles(ref SaveNeeded, infs, outfs, searchPattern, sourceFiles, SaveToFolder, bCollapseDirs, SaveAsFiles, listOpt);
		}

		/// <summary>
		/// Runs CopyFiles on a thread-pool worker while the calling UI thread keeps pumping
		/// messages, with a ProgressWindow as the progress sink. The global progress and UseGUI
		/// values are replaced during the call and restored afterwards.
		/// </summary>
		public static bool asyncCopyFiles(IWin32Window owner, string titleText, string statusText,
			FolderListingBase infs, FolderListingBase outfs,
			string searchPattern = "*", List<string> sourceFiles = null, string SaveToFolder = null, bool bCollapseDirs = true,
			List<string> SaveAsFiles = null) {

			bool bSucceeded = true;
			ProgressWindow pw = new ProgressWindow();

			progress = pw;
			bool bkUseGUI = UseGUI;
			UseGUI = true;

			pw.ShowInTaskbar = false;

			pw.titleRoot = titleText;
			pw.SetStatusText(statusText);

			// Is passed in infs type something we can set progress into?
			PropertyInfo pi = infs.GetType().GetProperty("progress");
			if (pi != null) {
				pi.SetValue(infs, pw, null);
				pw.OpenPerformsTransfer = true;
			}

			// Is passed in outfs type something we can set progress into?
			pi = outfs.GetType().GetProperty("progress");
			if (pi != null) {
				pi.SetValue(outfs, pw, null);
				pw.ClosePerformsTransfer = true;
			}
			bool bEnded = false;

			pw.bStartAsInvisible = true;
			pw.Show(owner);
			pw.SetText("");

			// bSucceeded and bEnded are captured locals written by the worker; the loop below
			// polls bEnded every 10 ms while DoEvents keeps the window responsive.
			ThreadPool.QueueUserWorkItem(o => {
				bSucceeded = CopyFiles(infs, outfs, searchPattern, sourceFiles, SaveToFolder, bCollapseDirs
				, SaveAsFiles);
				ProgressReportEnd();
				bEnded = true;
			});

			while (!bEnded) {
				System.Windows.Forms.Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			Application.DoEvents();

			// Detaches the window from the static sink and from both stores before UseGUI is
			// restored.
			progress = null;

			// Is passed in infs type something we can set progress into?
			pi = infs.GetType().GetProperty("progress");
			if (pi != null) {
				pi.SetValue(infs, null, null);
			}

			// Is passed in outfs type something we can set progress into?
			pi = outfs.GetType().GetProperty("progress");
			if (pi != null) {
				pi.SetValue(outfs, null, null);
			}
			UseGUI = bkUseGUI;

			return bSucceeded;
		}

		/// <summary>
		/// Keeps only ReadOnly, Hidden, System, Directory and Archive, so flags such as
		/// NotContentIndexed or Compressed do not make an otherwise identical file look changed.
		/// </summary>
		static FileAttributes MeaningfulAttributes(FileAttributes attr) {
			attr = attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory | FileAttributes.Archive);
			return attr;
		}

		/// <summary>
		/// Core copy routine. It resolves source and target names, splits targets into new and
		/// existing, lets fileReplacePrompt decide on changed existing ones, and copies the chosen
		/// files with byte progress; on abort it deletes newly created files and folders.
		/// SaveNeeded becomes true when anything was copied or, with /fullsync, deleted. Returns
		/// false on listing errors, an empty source, a cancel from the prompt, or abort.
		/// </summary>
		public static bool CopyFiles(ref bool SaveNeeded, FolderListingBase infs, FolderListingBase outfs,
			string searchPattern = "*", List<string> sourceFiles = null, string SaveToFolder = null, bool bCollapseDirs = true,
			List<string> SaveAsFiles = null, string listOpt="") {

			string guiMsg = "";
			bAborted = false;

			// Without an explicit list the source root is listed with searchPattern; an empty
			// result is shown as info and counts as failure.
			if (sourceFiles == null) {
				try {
					sourceFiles = infs.GetFileList("", searchPattern, listOpt).ToList<string>();
				} catch (Exception e) {
					MsgBox("Could not read folder from " + infs.Id + ": " + e.Message, "Error");
					return false;
				}

				if (sourceFiles.Count == 0) {
					MsgBox("No '" + searchPattern + "' files found in " + infs.Id, "Info");
					return false;
				}
			}
			List<string> targetFiles = SaveAsFiles;

			// Target names pair with sourceFiles by index. Without SaveToFolder the target list is
			// the source list itself. A non-null empty SaveAsFiles is filled in place, so the
			// caller sees the computed names. Example: "sub\a.txt" into "out" becomes "out\a.txt"
			// with bCollapseDirs, otherwise "out\sub\a.txt".
			if (targetFiles == null || targetFiles.Count == 0) {
				if (SaveToFolder == null)
					targetFiles = sourceFiles;
				else {
					if (targetFiles == null)
						targetFiles = new List<string>(sourceFiles.Count);
					else
						targetFiles.Clear();

					if (bCollapseDirs)
						targetFiles.AddRange(PathRebase(sourceFiles, SaveToFolder));
					else {
						for (int j = 0; j < sourceFiles.Count; j++) {
							targetFiles.Add(Path.Combine(SaveToFolder, sourceFiles[j]));
						}
					}
				}
			}

			List<string> existingTargetFiles;
			try {
				// Only folders that will receive files are listed, with the "current" option. Each
				// name is prefixed with its folder so it compares equal to entries in targetFiles.
				List<string> distinctTargetFolders = targetFiles.Select(x => Path.GetDirectoryName(x)).Distinct().ToList<string>();

				existingTargetFiles = new List<string>();
				foreach (string folder in distinctTargetFolders) {
					existingTargetFiles.AddRange(outfs.GetFileList(folder, "*", "current").Select(x => Path.Combine(folder, x)));
				}
			} catch (Exception e) {
				MsgBox("Could not read folder from " + outfs.Id + ": " + e.Message, "Error");
				return false;
			}

			// See if destination targets already exists
			List<int> changesAllIndexes = GetChangeIndexes(existingTargetFiles, targetFiles);
			int countNew = changesAllIndexes.Count;

			// Indexes of targets that already exist; they are copied only if they differ and the
			// prompt allows it.
			List<int> changesExistingIndexes = GetChangeIndexes(existingTargetFiles, targetFiles, false);

			List<string> createdFolders = new List<string>();

			lTotalBytesToCopy = 0;
			lBytesCopied = 0;

			// Each new file adds its size once, plus once more for each of OpenPerformsTransfer
			// and ClosePerformsTransfer. Example: a 1000-byte file with both flags adds 3000,
			// matching the three increments of lBytesCopied during its copy.
			for (int j = 0; j < changesAllIndexes.Count; j++) {
				string fname = sourceFiles[changesAllIndexes[j]];
				FileOrFolderAttributes sourceattr = infs.GetAttributes(fname, "size");
				lTotalBytesToCopy += sourceattr.Size;

				if (progress != null) {
					if (progress.OpenPerformsTransfer) {
						lTotalBytesToCopy += sourceattr.Size;
					}

					if (progress.ClosePerformsTransfer) {
						lTotalBytesToCopy += sourceattr.Size;
					}
				}

			}

			// Makes two passes over changed existing files. Pass 0 only presents each difference
			// to fileReplacePrompt; pass 1 asks again and moves each accepted file into
			// changesAllIndexes. Identical or skipped files stay in changesExistingIndexes and are
			// later reported as up-to-date. A cancel answer in either pass returns false before
			// anything is copied.
			for (int pass = 0; pass < 2; pass++) {
				for (int j = 0; j < changesExistingIndexes.Count; j++) {
					string fname = sourceFiles[changesExistingIndexes[j]];
					string outFName = targetFiles[changesExistingIndexes[j]];
					FileOrFolderAttributes sourceattr = infs.GetAttributes(fname, "lastwritetime,size,attributes");
					FileOrFolderAttributes targetattr = outfs.GetAttributes(outFName, "lastwritetime,size,attributes");

					// Files match when timestamps differ by under one second, sizes are equal and
					// MeaningfulAttributes agree.
					if (Math.Abs(sourceattr.LastWriteTime.Subtract(targetattr.LastWriteTime).TotalSeconds) < 1
						&& sourceattr.Size == targetattr.Size
						&& MeaningfulAttributes(sourceattr.Attributes) == MeaningfulAttributes(targetattr.Attributes)) {
						continue; // Well there seems to be similar file at least
					}

					if (fileReplacePrompt != null) {
						switch (fileReplacePrompt(fname, outFName, sourceattr, targetattr, infs, outfs)) {
							case FileReplaceAction.DoFileReplace:
							default:
								break;
							case FileReplaceAction.DontCopyFile:
								continue;
							case FileReplaceAction.DoCancelFileCopying:
								return false;
						}
					}

					if (pass != 0) {
						lTotalBytesToCopy += sourceattr.Size;

						if (progress != null) {
							if (progress.OpenPerformsTransfer) {
								lTotalBytesToCopy += sourceattr.Size;
							}

							if (progress.ClosePerformsTransfer) {
								lTotalBytesToCopy += sourceattr.Size;
							}
						}

						// Moving the index keeps the two lists disjoint; j steps back after
						// RemoveAt so the next entry is not skipped.
						changesAllIndexes.Add(changesExistingIndexes[j]);

						changesExistingIndexes.RemoveAt(j);
						j--;
					}
				}

				if (fileReplacePrompt != null) {
					// Notfy that all prompting has been done (We have a chance to ask all that on beginning)
					fileReplacePrompt(null, null, null, null, infs, outfs);
				}
			}

			// This value also decides whether ProgressReportStart calls Begin on the progress
			// window.
			SaveNeeded = changesAllIndexes.Count == 0 ? false : true;

			// Start reporting process
			ProgressReportStart(SaveNeeded);

			int num;

			// num survives the loop. After a normal finish it equals the count; on abort it marks
			// the last file the rollback may need to delete.
			for (num = 0; num < changesAllIndexes.Count; num++) {
				string fname = sourceFiles[changesAllIndexes[num]];
				string outFName = targetFiles[changesAllIndexes[num]];
				string folder = Path.GetDirectoryName(outFName);

				if (bVerbose) {
					string srcFile = PathJoin(infs.FolderName,fname);
					string destFolder = PathJoin(outfs.FolderName, folder);

					Print(string.Format("Copying {0} to {1} ... ", srcFile, destFolder));
				}

				// Create the required folder prior to copying
				if (!outfs.FolderExists(folder)) {
					while (true) {
						try {
							outfs.CreateFolder(folder);
						} catch (Exception ex) {
							if (HandleException(ex, "Cannot create folder '" + PathJoin(outfs.FolderName, folder) + "': " + ex.Message)) {
								break;
							}
							continue;
						}
						break;
					}

					if (bAborted)
						break;

					createdFolders.Add(folder);
				}

				long filesize = infs.GetAttributes(fname, "size").Size;

				// Announces the file to the progress sink with the running and total byte counts
				// before it is opened.
				if (progress != null) {
					progress.StepOneFile(lBytesCopied, lTotalBytesToCopy, filesize);

					string fileText = "";
					try {
						fileText = Path.GetFileName(fname);
						fileText += " ...";
					} catch {
					}
					progress.SetText(fileText);
				}

				// Become source file handle
				Stream inf = null;
				// Cancellation raised by a store's Open sets bAborted without a message; other
				// errors go to HandleException, which ends the loop.
				while (true) {
					try {
						inf = infs.Open(fname, FileMode.Open, FileAccess.Read);
					} catch (System.OperationCanceledException) {
						bAborted = true;
					} catch (Exception ex) {
						if (HandleException(ex, "Cannot open input file '" + PathJoin(infs.FolderName, fname) + "':\n" + ex.Message)) {
							break;
						}
						continue;
					}
					break;
				}

				if (bAborted)
					break;

				// Open target for writing
				Stream outf = null;
				while (true) {
					try {
						outf = outfs.Open(outFName, FileMode.Create, FileAccess.ReadWrite);
					} catch (System.OperationCanceledException) {
						bAborted = true;
					} catch (Exception ex) {
						string errorMsg = "Cannot create the file '" + PathJoin(outfs.FolderName, outFName);
						if (ex.GetType() == typeof(UnauthorizedAccessException) && outfs.FolderExists(outFName))
							errorMsg += "'. A folder with this name already exist.";
						else
							errorMsg += "':\n" + ex.Message;

						if (HandleException(ex, errorMsg)) {
							break;
						}
						continue;
					}
					break;
				}

				// When the input store moved the data during Open, that transfer is credited here
				// as one block of filesize bytes.
				if (progress != null && progress.OpenPerformsTransfer) {
					lBytesCopied += filesize;
					progress.StepOneFile(lBytesCopied, lTotalBytesToCopy, filesize);
				}

				// An abort at this point comes from opening the output, so only the input is
				// closed. num steps back so the rollback starts with the previous file.
				if (bAborted) {
					inf.Close();
					num--;
					break;
				}

				byte[] buffer = new byte[8192];
				int bytesRead = 0;
				long fileBytesCopied = 0;
				// Each chunk advances both the run total and the per-file count; ProgressReport
				// forwards the per-file count to StepFileTo.
				while (!bAborted) {
					try {
						bytesRead = inf.Read(buffer, 0, buffer.Length);
					} catch (Exception ex) {
						if (HandleException(ex, "Failed to read file '" + PathJoin(infs.FolderName, fname) + "': " + ex.Message)) {
							break;
						}
						continue;
					}

					if (bytesRead <= 0)
						break;

					lBytesCopied += bytesRead;
					fileBytesCopied += bytesRead;

					if (progress != null) {

						ProgressReport(null, lBytesCopied, lTotalBytesToCopy, fileBytesCopied);
					}

					// The window's abort flag is checked after a chunk is read and before it is
					// written, so that chunk is not written.
					if (progress != null && progress.IsAborting) {
						bAborted = true;
						break;
					}

					do {
						try {
							// Write	
							outf.Write(buffer, 0, bytesRead);
							break;
						} catch (Exception ex) {
							if (HandleException(ex, "Failed to write to file '" + PathJoin(infs.FolderName, outFName) + "': " + ex.Message))
								break;
						}
					} while (!bAborted);
				}

				// For stores that move data when the output closes, progress is stepped first and
				// filesize is credited afterwards.
				if (progress != null && progress.ClosePerformsTransfer) {
					progress.StepOneFile(lBytesCopied, lTotalBytesToCopy, filesize);
					lBytesCopied += filesize;
				}

				// Errors when closing the input are ignored. Errors when closing the output abort
				// the run, since data may still be written on close.
				try {
					inf.Close();
				} catch (Exception) {
				}

				try {
					outf.Close();
				} catch (Exception e) {
					MsgBox("Failed to write to file '" + PathJoin(infs.FolderName, outFName) + "': " + e.Message, "Error");
					bAborted = true;
				}

				// Get file attributes
				try {
					// Copies access, creation and write times and attributes so that a later run
					// sees this target as up-to-date; cancellation here leaves the loop at once.
					FileOrFolderAttributes attr = infs.GetAttributes(fname, "lastaccesstime,creationtime,lastwritetime,attributes");

					outfs.SetAttributes(outFName, attr);
				} catch (System.OperationCanceledException) {
					bAborted = true;
					break;
				} catch (Exception e) {
					MsgBox("Failed to set file attributes '" + PathJoin(outfs.FolderName, outFName) + "': " + e.Message, "Error");
					bAborted = true;
				}

				if (bVerbose && !bAborted) {
					PrintLine("ok.");
				}

				if (progress != null && progress.IsAborting) {
					bAborted = true;
					break;
				}
			}
			// Rollback removes only targets that did not exist before the run (replaced files stay
			// as written), then created folders newest first. The progress bar counts down from
			// the percentage reached.
			if (bAborted) {
				// Lets do a rollback

				double percDone = 0;
				if (lTotalBytesToCopy != 0) {
					percDone = 100.0 * lBytesCopied / lTotalBytesToCopy;
				}
				// Each rollback step lowers the bar by an equal share. Example: 60 % done with num
				// = 2 and one created folder gives 60 / 4 = 15 per step.
				double percReduce = percDone / (num + 1 + createdFolders.Count);

				// After a normal loop exit num equals the count and is pulled back to the last
				// index.
				if (num >= changesAllIndexes.Count)
					num = changesAllIndexes.Count - 1;

				for (; num >= 0; num--) {
					string outFName = targetFiles[changesAllIndexes[num]];
					if (!existingTargetFiles.Contains(outFName) && outfs.FileExists(outFName)) {
						outfs.DeleteFile(outFName);
					}
					ProgressReport("Reverting changes...", (long)percDone, 100);
					percDone -= percReduce;
				}

				if (createdFolders.Count != 0) {
					// Folders are removed last-created first; each walk climbs to parents while
					// they are empty and stops at the root.
					for (int j = createdFolders.Count - 1; j >= 0; j--) {
						string folder = createdFolders[j];
						do {
							if (!outfs.IsFolderEmpty(folder)) {
								break;
							}
							outfs.DeleteFolder(folder);
							if (folder == "")
								break;
							folder = Path.GetDirectoryName(folder);
						} while (folder != "");

						ProgressReport("Reverting changes...", (long)percDone, 100);
						percDone -= percReduce;
					}
				}
			}

			// Up-to-date summaries appear only on the console path, since PrintLine writes nothing
			// while UseGUI is true.
			if (bShowMessageWhenNoAction || bVerbose) {
				if (!bAborted && changesExistingIndexes.Count != 0) {
					if (changesExistingIndexes.Count == 1 && changesAllIndexes.Count == 0) {
						string fn = PathJoin(outfs.FolderName, targetFiles[0]);
						if (bShowMessageWhenNoAction) {
							PrintLine(fn + " is up-to-date");
						}
					} else {
						if (bShowMessageWhenNoAction) {
							PrintLine(outfs.FolderName + ": " + changesExistingIndexes.Count.ToString() + " files are up-to-date.");
						}
					}
				}
			}


			if (countNew == 1 && changesAllIndexes.Count - countNew == 0) {
				guiMsg = "Copying " + changesAllIndexes[0] + " to " + outfs.Id;
			} else {
				if (countNew != 0) {
					guiMsg = guiMsg + "New files: " + changesAllIndexes.Count.ToString() + "  ";
				}

				if (changesAllIndexes.Count - countNew != 0) {
					guiMsg = guiMsg + "Updated files: " + (changesAllIndexes.Count - countNew).ToString() + "  ";
				}
			}

			// With /fullsync, removes files in the listed target folders that are not in
			// targetFiles, without prompting; folders are not deleted.
			if (g_bPerformDelete) {
				List<string> changesAll = GetChanges(targetFiles, existingTargetFiles);

				foreach (string str in changesAll) {
					outfs.DeleteFile(str);
				}

				if (changesAll.Count != 0) {
					guiMsg = guiMsg + "Deleted files: " + changesAllIndexes.Count.ToString();
				}

				if (!SaveNeeded) {
					SaveNeeded = changesAll.Count == 0 ? false : true;
				}


			}

			if (guiMsg == "") {
				guiMsg = "No changes: Files in " + outfs.Id + " are identical to files in " + infs.Id + ".";
			}

			return !bAborted;
		}

		/// <summary>
		/// Copies the string's UTF-16 code units into bytes without any encoding step: "AB" gives
		/// four bytes.
		/// </summary>
		static byte[] GetBytes(string str) {
			byte[] bytes = new byte[str.Length * 2];
			System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Sends the message to the progress window when one is set. Otherwise it uses a
		/// FlexibleMessageBox in GUI mode or the console, with an "Error: " prefix for error
		/// titles. Only the title "Error" gets the exclamation icon.
		/// </summary>
		public static void MsgBox(string info, string title = "Error") {
			if (progress != null) {
				progress.MsgBox(info, title, MessageBoxButtons.OK, title == "Error" ? MessageBoxIcon.Exclamation : MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

			} else {
				if (UseGUI) {
					FlexibleMessageBox.Show(info, title, MessageBoxButtons.OK, title == "Error" ? MessageBoxIcon.Exclamation : MessageBoxIcon.Information);
				} else {
					if (title == "Error") {
						System.Console.Write("Error: ");
					}
					System.Console.WriteLine(info);
				}
			}

		}

		/// <summary>
		/// Writes only in console mode; in GUI mode the text is dropped.
		/// </summary>
		public static void PrintLine(string info) {
			if (!UseGUI) {
				Console.WriteLine(info);
			}
		}

		/// <summary>
		/// Works like PrintLine without the newline; it starts "Copying ... " lines that a later
		/// "ok." completes.
		/// </summary>
		public static void Print(string info) {
			if (!UseGUI) {
				Console.Write(info);
			}
		}

		/// <summary>
		/// Asks through the progress window whether to retry; without a window it cannot ask and
		/// returns false.
		/// </summary>
		static private bool RetryProc(string info) {
			if (progress == null)
				return false; // No methof for completing operation

			if (progress.MsgBox(info, "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Retry)
				return true;
			return false;
		}

		/// <summary>
		/// Asks for confirmation and closes the form that owns the clicked button; the button's
		/// Parent is cast to that form.
		/// </summary>
		private static void OnCancel_Click(Object sender, EventArgs e) {
			Form msg = (Form)((Button)sender).Parent;
			if (FlexibleMessageBox.Show(msg, "Are you sure to cancel ?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes) {
				msg.Close();
			}
		}

		/// <summary>
		/// Loops until a known key: Esc or n means no, and y or Enter means yes; any other key
		/// repeats the question. ReadKey(true) suppresses echo, so printable keys are echoed by
		/// hand.
		/// </summary>
		private static bool ConsoleRetryPrompt(string info, string title = "Error") {
			while (true) {
				Console.Write(title + ": ");
				Console.Write(info);
				Console.Write(" [Y/n] ");

				char keyPressed = Char.ToLower(Console.ReadKey(true).KeyChar);
				if (!Char.IsControl(keyPressed)) {
					// Echo the key back to the console (since we turned off echo with the true argument to
					// ReadKey).  Only do this if the character is printable. 

					Console.Write(keyPressed);
				}

				// Jump to a new line so subsequent Console.Write calls
				// start at the beginning of the next line.
				Console.WriteLine("");

				switch (keyPressed) {
					case '\x1b': // ESC
					case 'n':
						return false;

					case 'y':
					case '\r': // Enter -> preselected value
							   // Retry
						return true;
				}
			}
			// Never reach this line
		}

		private static bool RetryPrompt(string _info, string retryString, string title = "Error") {
			return false;
		}

		/// <summary>
		/// Resets the duplicate-percentage filter. Begin(0, 100) is called only in GUI mode and
		/// only when bMustCallBegin says there is work.
		/// </summary>
		private static void ProgressReportStart(bool bMustCallBegin) {
			lastProgress = -1;
			if (UseGUI && progress != null) {
				if (bMustCallBegin) {
					progress.Begin(0, 100);
				}
			}
		}

		/// <summary>
		/// Console mode finishes the carriage-return progress line; GUI mode ends the progress
		/// window.
		/// </summary>
		private static void ProgressReportEnd() {
			if (!UseGUI) {
				if (progressReported) {
					Console.WriteLine();
				}
			} else {
				if (progress != null) {
					progress.End();
				}
			}

		}

		/// <summary>
		/// Installs the sink used by MsgBox, RetryProc and the copy routines.
		/// </summary>
		public static void SetProgressCallback(IProgressCallback progressint) {
			progress = progressint;
		}

		/// <summary>
		/// Reports either per-file bytes (when fileBytesCopied is given) or an overall percentage.
		/// The first call starts a one-second timer, and calls within that second are ignored.
		/// Percentages are clamped to 100 and skipped when unchanged; the console line is redrawn
		/// in place with a carriage return.
		/// </summary>
		public static void ProgressReport(string heading, long done, long total, long fileBytesCopied = -1) {
			int p = 100;
			if (!progressStarted) {
				progressStart = System.DateTime.Now;
				progressStarted = true;
			}

			if (Math.Abs(System.DateTime.Now.Subtract(progressStart).TotalSeconds) < 1) {
				return;
			}

			// This branch uses progress without a null check; CopyFiles passes fileBytesCopied
			// only after testing progress.
			if (fileBytesCopied != -1) {
				if (heading != null) {
					progress.SetText(heading);
				}

				progress.StepFileTo(fileBytesCopied);
				return;
			}

			// Example: done 250 of total 1000 gives 25; a total of 0 leaves 100.
			if (total != 0) {
				p = (int)(100.0 * done / total);
			}

			if (p > 100)
				p = 100;

			if (p == lastProgress)
				return;

			lastProgress = p;
			progressReported = true;
			if (!UseGUI) {
				if (heading == null) {
					heading = "";
				}
				Console.Write("\r" + heading + ": " + p.ToString() + " %   ");
			} else {
				if (progress != null) {
					if (heading != null) {
						progress.SetText(heading);
					}
					progress.StepTo(p);
				}
			}
		}


		/// <summary>
		/// Type.GetType resolves a name without an assembly qualifier only in the calling assembly
		/// and mscorlib, so every loaded assembly is searched next. Returns null if none defines
		/// the type.
		/// </summary>
		public static Type GetType2(string fullTypeName) {
			Type type = Type.GetType(fullTypeName);
			if (type == null) {
				type = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType(fullTypeName))
					.FirstOrDefault(t => t != null);
			}
			return type;
		}

		private static bool ProbeFileFormat(ref string inFileOrFolder, out string fileFormat, int iForceFormat = 0, bool bThrowError = false) {
			int pos = inFileOrFolder.IndexOf("://");
			fileFormat = "";

			// prefix:// specified
			if (pos != -1) { // 0 is not valid here at all
				string prefix = inFileOrFolder.Substring(0, pos).ToLower();
				switch (prefix) {
					case "zip":
						fileFormat = "zip";
						break;
					case "lfs":
						fileFormat = "lfs";
						break;
					default: {
							// So it is either misspelled or plugin specific name.
							// Lets try to load specified .dll
							string pluginName = prefix + ".dll";
							// The DLL path is relative to the current directory. The first type
							// assignable to FolderListingBase gives the format, which GetType2
							// later resolves and which is created with the path as its one
							// constructor argument.
							if (File.Exists(pluginName)) {
								Assembly library = Assembly.LoadFrom(pluginName);
								if (library != null) {
									// Does it contain FolderListingBase derived class?
									Type fsType = library.GetTypes().Where(x => typeof(FolderListingBase).IsAssignableFrom(x)).FirstOrDefault();
									if (fsType != null) {
										// Yes it does - We are done
										fileFormat = fsType.FullName;
										break;
									}
								}
							}
							if (bThrowError) {
								throw new ArgumentException("Unknown media specified: '" + prefix + "'");
							} else {
								MsgBox("Unknown media specified: '" + prefix + "'", "Error");
								return false;
							}
						}
				}
				inFileOrFolder = inFileOrFolder.Substring(pos + 3);
				return true;
			}
			switch (iForceFormat) {
				case 1: fileFormat = "lfs"; break;
				case 2: fileFormat = "zip"; break;
			}
			if (fileFormat == "") {
				// Let try to determine format by extension

				string extension = "";

				// Only the last four characters are checked, and only for longer names; ".txt"
				// leaves the format undecided.
				if (inFileOrFolder.Length > 4) {
					extension = inFileOrFolder.Substring(inFileOrFolder.Length - 4).ToLower();
				}
				switch (extension) {
					case ".zip":
						// With .zip we are going to threat a little differently if it is executable
						fileFormat = "exezip"; break;

					case ".txt":

						break;

					case ".exe":
						fileFormat = "exezip"; break;
				}
			}

			if (fileFormat == "") {
				// Cannot guess by extension then
				if (File.Exists(inFileOrFolder))
					fileFormat = "zip";

				if (Directory.Exists(inFileOrFolder))
					fileFormat = "lfs";
			}

			return true;
		}

		/// <summary>
		/// Chooses console output when the parent process is one of the listed command shells and
		/// GUI otherwise; command-line switches may change this later.
		/// </summary>
		public static void ProbeGUI() {
			Process process = ParentProcessUtilities.GetParentProcess();
			switch (process.ProcessName.ToLower()) {
				case "cmd":
				case "conemuc":
				case "far":
					// Things like these - use plain console output
					UseGUI = false;
					break;
				case "explorer":
					// Let's be friendly...
					UseGUI = true;
					break;
				default:
					// TeamViewer can start program as processname {random}.exe Therefore it is impossible to guess.							
					UseGUI = true;
					break;
			}
		}

		/// <summary>
		/// Opens the output store. exezip and zip become a ZipFolder opened or created at path with
		/// the given compression level; exezip also gets the self-extractor stub if one is given.
		/// "" and lfs give a LocalFolder, and any other format is a plugin type created by name
		/// with the path. An unknown prefix throws from ProbeFileFormat.
		/// </summary>
		public static FolderListingBase GetFS(string path, bool bForWrite, string sfxStub, int iCompressionLevel) {

			string fileFormat = "";

			ProbeFileFormat(ref path, out fileFormat, 0, true);

			switch (fileFormat) {
				case "exezip": {
						ZipFolder result = new ZipFolder(path, System.IO.FileMode.OpenOrCreate);
						if (sfxStub != null) {
							result.SetSfxStub(sfxStub);
						}
						result.zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)iCompressionLevel;
						return result;
					}
				case "zip":
					return new ZipFolder(path, System.IO.FileMode.OpenOrCreate) {
						zip = { CompressionLevel = (Ionic.Zlib.CompressionLevel)iCompressionLevel }
					};
				case "":
				case "lfs":
					return new LocalFolder(path);
			}


			if (!UseGUI) {
				Console.Write("Instantiating '" + fileFormat + "'...    ");
			}

			FolderListingBase pluginfs = Activator.CreateInstance(GetType2(fileFormat), path) as FolderListingBase;

			if (!UseGUI) {
				Console.WriteLine("ok.");
			}
			return pluginfs;
		}

		/// <summary>
		/// Parses switches and positional arguments, builds the input and output stores, and runs
		/// the copy or delete either directly (console) or on a worker behind a modal
		/// ProgressWindow (GUI). Switch names are compared in lower case, while switch values keep
		/// their original case.
		/// </summary>
		[STAThread]
		public EResultCode LMain(string[] args) {


			// Find-out if running GUI or command line
			ProbeGUI();

			int eDefaultFormat = 0;
			int iCompressionLevel = (int)CompressionLevel.Default;
			List<string> nonOptions = new List<string>();
			string strFilesList = null;
			string strParamSfxStub = null;
			string strOptions = "";
			string strSaveInFolder = null;

			for (int i = 0; i < args.Length; i++) {
				string txt = args[i].ToLower();
				if (txt.StartsWith("/") || txt.StartsWith("-")) {

					// Compression level setting
					if (txt.Substring(1).StartsWith("mx")) {
						// /mx# takes the text after "/mx": "/mx9" gives 9, and anything that is
						// not a number fails with eErrInvalidInputParameters.
						if (int.TryParse(txt.Substring(3), out iCompressionLevel)) {
							continue;
						} else {
							MsgBox("Invalid argument in parameter: " + args[i], "Error");
							return EResultCode.eErrInvalidInputParameters;
						}
					}

					// Unknown switches are ignored, and so are /sfx, /opt and /savein when no
					// value follows them.
					switch (txt.Substring(1)) {
						case "sfx":
							if (i + 1 == args.Length) {
								continue;
							}
							i++;
							strParamSfxStub = args[i];
							break;
						case "opt":
							if (i + 1 == args.Length)
								continue;
							i++;
							strOptions = args[i];
							break;

						case "time":
							bShowTime = true;
							break;

						case "zip":
							eDefaultFormat = 2;
							break;
						case "file":
							eDefaultFormat = 1;
							bVerbose = true;
							bShowMessageWhenNoAction = false;
							break;
						case "nogui":
						case "c":
							UseGUI = false;
							break;
						case "gui": // Use GUI (if applicable)
						case "ui":
							UseGUI = true;
							break;
						case "fullsync":
							g_bPerformDelete = true;
							break;
						case "savein":
							if (i + 1 == args.Length)
								continue;
							strSaveInFolder = args[i + 1];
							i++;
							break;
						case "nodelete":
							g_bPerformDelete = false;
							break;
						case "delete":
							operation = EPeformOperation.eDelete;
							break;
						case "pwd":
							ZipFolder.bSimplePasswordProtectAllFiles = true;
							break;
						case "debug":
							MessageBox.Show("I was executed with command line: '" + string.Join(" ", Environment.GetCommandLineArgs()) + "'");
							break;

						default:
							break;
					}

					continue;
				}

				string str = args[i];

				// Did the shell supplied argument with quotation at the end - Supplied like  F:\abc\ 
				if (str.StartsWith("\"")) {
					str = str.Substring(1);
				}
				if (str.EndsWith("\"")) {
					str = str.Substring(0, str.Length - 1);
				}

				// An "@file" argument names a list of sources; it still takes the input slot, so
				// the output stays at nonOptions[1].
				if (str.StartsWith("@")) {
					strFilesList = str.Substring(1);
					nonOptions.Add(str);
				} else {
					nonOptions.Add(str);
				}

			}

			// Only /targetExists can be executed right away. 
			// other switches has to wait until Read-only folder is possibly copied.
			for (int i = 0; i < args.Length; i++) {
				string txt = args[i].ToLower();
				if (txt.StartsWith("/") || txt.StartsWith("-")) {
					txt = txt.Substring(1);
					switch (txt) {
						case "targetexists":
							// With /targetexists, the run ends with eSuccess and does nothing when
							// the output directory is missing.
							if (!Directory.Exists(nonOptions[1])) {
								return FSUtils.EResultCode.eSuccess;
							}
							break;
					}
				}
			}

			// Hide own shell window immediately to avoid flicker.
			if (UseGUI) {
				IntPtr hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
				if (hWnd != IntPtr.Zero) {
					ShowWindow(hWnd, 0);
				}
			}

			// Fewer than two positional arguments shows the usage text and fails.
			if (nonOptions.Count < 2) {
				string fn = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

				string usgInfo = "Usage: " + fn + " <in> <out> <flags>\n\n" +
					"Where as an input you can use either folder name, zip filename and match wildcards.\n" +
					"If you use syntax like @filename - you can also specify file/folder list to be copied.\n" +
					"Where as an output you can use either folder name or zip filename\n" +
					"Flags:\n\n" +
					"   /opt nohidden  - Copies all except hidden files\n" +
					"   /sfx      - Sfx stub for self-extracting executable\n" +
					"   /zip      - Threat input as zip archive (Default for .zip/.exe)\n" +
					"   /file     - Threat input as file (Default for other extensions)\n" +
					"   /mx#      - Sets compression level (0 - none, 1 - fast, 9 - best)\n" +
					"   /c        - use console as output\n" +
					"   /ui       - use gui as output\n" +
					"   /delete   - Deletes same files / folders as in archive (Almost same as uninstall)\n" +
					"   /fullsync - Also deletes files on target (out)\n" +
					"               if they were deleted in source WITHOUT PROMPT (but not folders)\n" +
					"   /savein <dir> - Save into specific sub folder in target\n" +
					"   /non-interactive or /qn    - No interaction with user (Full automate)\n\n" +
					"Use examples:\n" +
					"    " + fn + " aaa\\ aaa.zip             - Add folder aaa to aaa.zip\n" +
					"    " + fn + " aaa\\*.txt txts.zip       - Add all *.txt to txts.zip\n";
				MsgBox(usgInfo, "Info");
				return EResultCode.eErrInvalidInputParameters;
			}

			// Determine input filesystem
			string in_filename = nonOptions[0];
			string patternIn = "*";

			List<string> nonOptionsOut = null;
			List<string> SaveAsFiles = null;
			FolderListingBase inputfs;
			try {
				string fileFormat = "";
				if (strFilesList != null) {
					// Use file list and folder returned by that list as source fs
					fileFormat = "lfs";
					in_filename = null;
					// Each line names a file or folder, with surrounding quotes removed. A folder
					// adds every file under it, saved under the folder's own name; a file is saved
					// by name alone. Example: a line "C:\data\docs" holding "a.txt" adds source
					// "C:\data\docs\a.txt" with target "docs\a.txt". A missing entry throws and
					// ends with eFileOrFolderNotFound.
					List<string> fileOrFolderList = File.ReadAllLines(strFilesList).ToList();
					nonOptionsOut = new List<string>();
					SaveAsFiles = new List<string>();

					for (int i = 0; i < fileOrFolderList.Count; i++) {
						string srcname = fileOrFolderList[i].TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' });
						string filenameOnly = Path.GetFileName(srcname);
						if (Directory.Exists(srcname)) {

							foreach (string fileWithinDir in LocalFolder.Instance.GetFileList(srcname, "*", strOptions)) {
								string sourceFile = Path.Combine(srcname, fileWithinDir);

								nonOptionsOut.Add(sourceFile);
								string targetName = Path.Combine(filenameOnly, fileWithinDir);
								SaveAsFiles.Add(targetName);
							}
						} else {
							if (!File.Exists(srcname))
								throw new FileNotFoundException("File or folder '" + srcname + "' was not found");

							nonOptionsOut.Add(srcname);
							SaveAsFiles.Add(filenameOnly);
						}
					}

				} else {
					in_filename = nonOptions[0];
					// No input file list - Figure-out input fs type
					if (!ProbeFileFormat(ref in_filename, out fileFormat, eDefaultFormat)) {
						return EResultCode.eErrInvalidInputParameters;
					}
				}

				switch (fileFormat) {
					case "exezip":
					case "zip":
						inputfs = new ZipFolder(in_filename, System.IO.FileMode.OpenOrCreate);
						break;
					case "lfs":
						inputfs = new LocalFolder(in_filename);
						break;
					case ""://Filename or Folder name
						// No file or folder has this exact name, so it is split into a folder and
						// a wildcard: "C:\src\*.txt" lists "*.txt" in "C:\src".
						string inputfolder = Path.GetDirectoryName(in_filename);
						patternIn = Path.GetFileName(in_filename);
						if (!Directory.Exists(inputfolder)) {
							MsgBox("Input file or folder not found: '" + in_filename + "'", "Error");
							return EResultCode.eFileOrFolderNotFound;
						} else {
							inputfs = new LocalFolder(inputfolder);
						}
						break;
					default:
						if (!UseGUI) {
							Console.Write("Instantiating '" + fileFormat + "'...    ");
						}

						inputfs = Activator.CreateInstance(GetType2(fileFormat), in_filename) as FolderListingBase;

						if (!UseGUI) {
							Console.WriteLine("ok.");
						}
						break;
				}
			} catch (Exception e) {

				// Activator.CreateInstance wraps constructor exceptions in
				// TargetInvocationException, so the inner message is shown instead.
				if (e is System.Reflection.TargetInvocationException) {
					e = e.InnerException;
				}

				MsgBox(e.Message, "Error");
				return EResultCode.eFileOrFolderNotFound;
			}

			Stopwatch sw = null;
			if (bShowTime) {
				sw = new Stopwatch();
				sw.Start();
			}

			string outFileOrFolder = nonOptions[1];

			FolderListingBase outputfs = GetFS(outFileOrFolder, true, strParamSfxStub, iCompressionLevel);

			// Console mode runs synchronously, then saves the output only when something changed;
			// otherwise the output is closed without saving.
			if (!UseGUI) {
				bool bMustSave = false;
				switch (operation) {
					case EPeformOperation.eCopy:
						if (!CopyFiles(ref bMustSave, inputfs, outputfs, patternIn, nonOptionsOut, strSaveInFolder, false
							, SaveAsFiles, strOptions)) {
							return EResultCode.eErrCopyFailure;
						}
						break;
					case EPeformOperation.eDelete:
						DeleteFiles(inputfs, outputfs, patternIn);
						break;
				}

				if (bMustSave) {
					outputfs.Save();
				} else {
					outputfs.Close(false);
				}
			} else {
				// In GUI mode the work runs on a thread-pool thread while the modal ProgressWindow
				// blocks this thread. operationDone then confirms the worker has finished before
				// the stores are disposed.
				ManualResetEvent operationDone = new ManualResetEvent(false);

				ProgressWindow pw = new ProgressWindow();

				progress = pw;

				// The window title comes from the store kinds: local to zip compresses, zip to
				// local extracts, and anything else copies.
				if (inputfs is LocalFolder && outputfs is ZipFolder) {
					pw.Text = "Compressing ";
				} else if (inputfs is ZipFolder && outputfs is LocalFolder) {
					pw.Text = "Extracting ";
				} else {
					pw.Text = "Copying ";
				}

				// Is passed in infs type something we can set progress into?
				PropertyInfo pi = inputfs.GetType().GetProperty("progress");
				if (pi != null) {

					pi.SetValue(inputfs, pw, null);
					pw.OpenPerformsTransfer = true;
				}

				// Is passed in outfs type something we can set progress into?
				pi = outputfs.GetType().GetProperty("progress");
				if (pi != null) {
					pi.SetValue(outputfs, pw, null);
					pw.ClosePerformsTransfer = true;
				}

				// The array order is fixed and matches the casts in DoLongOperation: 0 input, 1
				// output, 2 pattern, 3 done event, 4 save-in folder, 5 options, 6 source list, 7
				// target names.
				ThreadPool.QueueUserWorkItem(new WaitCallback(DoLongOperation), new object[] { inputfs, outputfs, patternIn, operationDone, strSaveInFolder, strOptions, nonOptionsOut, SaveAsFiles });
				// The dialog is owned by whatever window is in the foreground at this moment.
				HWND hWnd = new HWND(GetForegroundWindow());

				// Inhibit focus problem on debugger - execute mainform without owner
				if (System.Diagnostics.Debugger.IsAttached) {
					hWnd.Handle = IntPtr.Zero;
				}
				pw.ShowDialog(hWnd);

				operationDone.WaitOne();

				// Release file handles
				if (inputfs is IDisposable)
					(inputfs as IDisposable).Dispose();

				if (outputfs is IDisposable)
					(outputfs as IDisposable).Dispose();


				if (pw.Aborted) {
					return EResultCode.eErrAborted;
				}
			}

			if (bShowTime) {
				sw.Stop();
				Console.WriteLine("Used time: " + sw.Elapsed);
			}
			return EResultCode.eSuccess;
		}

		/// <summary>
		/// Worker for the GUI path. The copy branch always saves the output afterwards and ends
		/// progress; DeleteFiles ends progress itself. The done event is set last so LMain can
		/// dispose the stores.
		/// </summary>
		void DoLongOperation(object o) {
			object[] os = (object[])o;

			switch (operation) {
				case EPeformOperation.eCopy:
					progress.SetText("Extracting package...");

					CopyFiles((FolderListingBase)os[0], (FolderListingBase)os[1], (string)os[2], (List<string>)os[6], (string)os[4], false
						, (List<string>)os[7], (string)os[5]);
					lBytesCopied = 0;
					((FolderListingBase)os[1]).Save();
					ProgressReportEnd();

					break;
				case EPeformOperation.eDelete:
					progress.SetText("Uninstalling application...");
					DeleteFiles((FolderListingBase)os[0], (FolderListingBase)os[1], (string)os[2]);
					break;
			}



			((ManualResetEvent)os[3]).Set();

		}


		/// <summary>
		/// Joins non-empty parts with a backslash without trimming existing separators: ("C:\out",
		/// "", "a.txt") gives "C:\out\a.txt", while ("C:\", "a") gives "C:\\a".
		/// </summary>
		public static string PathJoin(params string[] args) {
			string outpath = "";
			foreach (string f in args) {
				if (string.IsNullOrEmpty(f))
					continue;

				if (outpath != "")
					outpath += "\\";

				outpath += f;

			}
			return outpath;
		}

		/// <summary>
		/// Entry point. It either launches or loads a bootstrap executable found in a
		/// bitness-specific subfolder, copies VdcExplorer files for /vdc, or falls through to LMain
		/// for file copying. Any exception is shown, preferring the inner message, and returns -5.
		/// </summary>
		[STAThread]
		static int Main(string[] args) {
			try {

				// Find-out if running GUI or command line
				ProbeGUI();

				// Hide shell if requested and shell visible
				for (int i = 0; i < args.Length; i++) {
					string txt = args[i].ToLower();
					if (txt.StartsWith("/") || txt.StartsWith("-")) {
						txt = txt.Substring(1);
						switch (txt) {
							case "c": // use console
								UseGUI = false;
								break;
							case "ui":
							case "gui": // use gui (if applicable)
								UseGUI = true;
								break;
						}
					}
				}

				if (UseGUI) {
					IntPtr hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
					if (hWnd != IntPtr.Zero) {
						ShowWindow(hWnd, 0);
					}
				}

				string exedir = Path.GetDirectoryName(Application.ExecutablePath);
				string exename = Application.ExecutablePath;

				bool bLoadiXplorer = false;

				// Determine if the executable is zip file
				if (ZipFolder.IsZipFile(exename)) {
					// If this is zip let the app work from within the archive
					bootfromfs.InitFromPath(exename, FileMode.Open, FileAccess.Read, true);
				} else {
					// Boot from local folder
					bootfromfs.InitFromPath(exedir, FileMode.Open, FileAccess.ReadWrite, false);
				}

				// Subfolder order becomes LocateFile's search order. A 64-bit process prefers
				// "64bit" and uses "32bit" only when "64bit" is missing; finding either means a
				// bootstrap should be loaded.
				if (WindowsApi.Is64BitProcess(null)) {
					if (bootfromfs.FolderExists("Release64x")) {
						FSUtils.ScanSubFolders.Add("Release64x");
					}
					if (bootfromfs.FolderExists("64bit")
						) {
						FSUtils.ScanSubFolders.Add("64bit");
						bLoadiXplorer = true;
					}
					if (!bLoadiXplorer && bootfromfs.FolderExists("32bit")) {
						FSUtils.ScanSubFolders.Add("32bit");
						bLoadiXplorer = true;
					}
				} else {
					if (bootfromfs.FolderExists("Release")) {
						FSUtils.ScanSubFolders.Add("Release");
					}
					if (bootfromfs.FolderExists("32bit")
							) {
						FSUtils.ScanSubFolders.Add("32bit");
						bLoadiXplorer = true;
					}
				}

				if (bootfromfs.FolderExists("AnyCPU")) {
					FSUtils.ScanSubFolders.Add("AnyCPU");
				}

				bool bCopyiXplorers = false;

				// Running from a zip archive always means booting from it, even without a bitness
				// folder.
				if (!bLoadiXplorer) {
					bLoadiXplorer = bootfromfs.fs is ZipFolder;
				}

				string VdcExplorerName = "VdcExplorer.exe";

				// /boot forces bootstrap loading, searching the executable's folder if nothing
				// else was found. /vdc switches to copy mode with an optional executable name, and
				// /v and /v2 set verbosity.
				for (int i = 0; i < args.Length; i++) {
					string txt = args[i].ToLower();
					if (txt.StartsWith("/") || txt.StartsWith("-")) {
						txt = txt.Substring(1);
						switch (txt) {
							case "boot":
								bLoadiXplorer = true;
								if (FSUtils.ScanSubFolders.Count == 0)
									FSUtils.ScanSubFolders.Add(exedir);
								break;
							case "vdc":
								bCopyiXplorers = true;
								bLoadiXplorer = false;
								if (i + 1 == args.Length) {
									continue;
								}
								VdcExplorerName = args[i + 1];
								i++;
								break;

							case "v":
								bVerbose = true;
								break;
							case "v2":
								bVerbose = true;
								bShowMessageWhenNoAction = false;
								break;
						}
					}
				}

				if (bCopyiXplorers) {
					string dummy = null;

					if (!VdcExplorerCopier.CopyVdcExplorers(Environment.CurrentDirectory, VdcExplorerName, ref dummy, true, true, "ApplicationFeaturesBeldalio.xml", true, true)) {
						return -5;
					}

				}
					
				if (bLoadiXplorer) {

					string FoundName = null;
					// Takes a single .exe in the first matching subfolder, or among several the
					// one ending in "vdc-explorer.exe". Without a match FoundName stays null and
					// the program exits with 0.
					LocateFile("*.exe", ref FoundName, "vdc-explorer.exe", true, true);

					// Cannot locate file on read-only filesystem
					if (FoundName == null)
						return 0;

					// From a plain folder the bootstrap starts as a separate process with the
					// remaining arguments; arguments containing spaces are quoted again.
					if (!bootfromfs.IsZip()) {
						// Strip out /vdc or /boot so that the started bootstrap does not repeat them.
						List<string> cmdLine = args.ToList();
						for (int v = 0; v < cmdLine.Count; v++) {
							if (cmdLine[v].StartsWith("/") || cmdLine[v].StartsWith("-")) {
								string txt = cmdLine[v].Substring(1).ToLower();
								if (txt == "vdc" || txt == "boot") {
									cmdLine.RemoveAt(v);
									v--;
									continue;
								}
							}

							// Add quotes to have bootstrap able to parse back arguments within full command line				
							if (cmdLine[v].Contains(' ')) {
								cmdLine[v] = '"' + cmdLine[v] + '"';
							}
						}
						Process.Start(Path.Combine(exedir, FoundName), String.Join(" ", cmdLine.ToArray()));
						return 0;
					}

					// From a zip, dependent assemblies are resolved out of the archive through
					// AsmLoad. The bootstrap's first type with a static method named Main (any
					// visibility, case-insensitive) is invoked with no arguments, and an int
					// result becomes the exit code.
					AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

					// Load bootstrap from the zip file
					Assembly assmEntryPointBase = AsmLoad(FoundName, null);

					// Look for starting point from loaded bootstrap
					MethodInfo metEntryPoint = null;
					BindingFlags flags = BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
					foreach (Type t in assmEntryPointBase.GetTypes()) {
						metEntryPoint = t.GetMethod("Main", flags);
						if (metEntryPoint != null) {
							break;
						}
					}

					// Execute from within the DLL
					if (null != metEntryPoint) {
						object result = metEntryPoint.Invoke(null, null);
						if (result != null && (result is int))
							return (int)result;
						return 0;
					}
				} 
				
				// Only when neither boot nor /vdc mode applies does the program act as the copy
				// tool.
				if (!bLoadiXplorer && !bCopyiXplorers) {
					return (int) new FSUtils().LMain(args);
				}
			} catch (Exception e) {
				string message = e.Message;
				if (e.InnerException!=null) {
					message = e.InnerException.Message;
				}
				MsgBox(message, "Error");
				return -5;
			}

			return 0;
		}

		/// <summary>
		/// On first use, creates a local store on applicationFolder or the executable's folder and
		/// leaves maindir unchanged. Otherwise sets maindir to "" for a folder, or to the bitness
		/// subfolder for a zip.
		/// </summary>
		public static AnyFolder GetExeFolder(ref string maindir) {
			if (bootfromfs.fs == null) {
				bootfromfs.fs = new LocalFolder(applicationFolder == null ? Path.GetDirectoryName(Application.ExecutablePath) : applicationFolder);
			} else {
				if (!bootfromfs.IsZip()) {
					maindir = "";
				} else {
					maindir = WindowsApi.Is64BitProcess(null) ? "64bit" : "32bit";
				}
			}
			return bootfromfs;
		}

		/// <summary>
		/// Searches ScanSubFolders in order for pattern, preferring filename when several files
		/// match. On success it sets foundName to subfolder plus name and returns "". Otherwise
		/// foundName is untouched, and it may show an error and returns the error text. Example:
		/// pattern "*.exe" and filename "vdc-explorer.exe" in a "64bit" folder holding "a.exe" and
		/// "vdc-explorer.exe" give "64bit\vdc-explorer.exe"; with only "a.exe" present they give
		/// "64bit\a.exe".
		/// </summary>
		static internal string LocateFile(string pattern, ref string foundName, string filename="",
			bool bShowError = true, bool bTakeFirst = false) {
			// Support for multiple variants. based on process bitness, selection using name is used.

			if (string.IsNullOrEmpty(filename))
				filename = pattern;

			foreach (string subfolder in ScanSubFolders) {
				string searchfile = Path.Combine(subfolder, filename);
				string[] files;
				if (filename == pattern && bootfromfs.FileExists(searchfile)) {
						files = new string[] { filename };
				} else  { 
				files =bootfromfs.GetFileList(subfolder, pattern);
				}
				if (files.Length != 0) {

					// Several matches end the search unless bTakeFirst is set. Then only a
					// case-insensitive suffix match on filename is accepted; otherwise the search
					// ends without a result.
					if (files.Length > 1) {
						if (!bTakeFirst)
							break;

						foreach (string thisFile in files) {
							if (thisFile.EndsWith(filename, System.StringComparison.InvariantCultureIgnoreCase)) {
								foundName = Path.Combine(subfolder, thisFile);
								return "";
							}
						}
						// Could not determine :(
						break;
					}
					foundName = Path.Combine(subfolder, files[0]);
					return "";
				}
			}

			// File not found - Let investigate why and how to show an error
			string fromZipNote = "\n";
			if (bootfromfs.IsZip()) {
				fromZipNote += "from zip archive from '" + bootfromfs.FolderName + "'\n";
			}

			fromZipNote += "within following pathes:\n\n" + string.Join("\n", ScanSubFolders);

			string errorMsg = "Required file '" + filename + "' was not found" + fromZipNote;
			if (bShowError) {
				FlexibleMessageBox.Show(errorMsg, "Error - missing file", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			return errorMsg;
		}

		/// <summary>
		/// Loads a DLL from a file on disk rather than from bytes. From a zip, the native DLLs in
		/// that DLL's subfolder are extracted to tempFolder, each with any matching PDB from the
		/// application folder or its parent. The DLL itself is then extracted and loaded from
		/// there.
		/// </summary>
		static private Assembly AsmLoadFile(string dllName) {

			if (bootfromfs.IsZip()) {
				string firstName = null;
				LocateFile(dllName, ref firstName, "", true, false);


				if (firstName == null)
					return null;
				

				string subDir = Path.GetDirectoryName(firstName);
				List<string> nativeDlls = new List<string>();

				// Extract supporting files for that file
				VdcExplorerCopier.GetNativeDlls(bootfromfs, subDir, ref nativeDlls,false,false);

				foreach (string nativeName in nativeDlls) {
					// get full path to native file...

					string localDll = Path.Combine(subDir, nativeName);

					// extract it to a temp file...
					bootfromfs.ExtractAsTemporary(ref tempFolder, localDll);

					// In case if there is "pdb" variant of that dll trough extract it too:
					string pdbQual = LocatePdb(Path.GetFileNameWithoutExtension(nativeName));

					if (pdbQual != "") {

						CopyFile(LocalFolder.Instance, LocalFolder.Instance, pdbQual, tempFolder + "\\" + Path.GetFileName(pdbQual));
					}
				}

				return Assembly.LoadFrom(bootfromfs.ExtractAsTemporary(ref tempFolder, firstName));

			}

			string externalFileName = null;
			LocateFile(dllName, ref externalFileName, "", true, false);

			if (externalFileName == null)
				return null;

			return Assembly.LoadFrom(externalFileName);

		}

		/// <summary>
		/// Looks for &lt;name&gt;.pdb beside the executable, then in its parent folder; returns the
		/// full path or "".
		/// </summary>
		static private string LocatePdb(string dllNameWithoutExtension) {
			string appPath = Path.GetDirectoryName(Application.ExecutablePath);
			string variant = appPath + "\\" + dllNameWithoutExtension + ".pdb";
			if (File.Exists(variant)) {
				return variant;
			}

			variant = appPath + "\\..\\" + dllNameWithoutExtension + ".pdb";

			if (File.Exists(variant)) {
				return variant;
			}

			// Else return empty string
			return "";
		}

		/// <summary>
		/// Caches resolved assemblies by file name. A null value marks a load in progress or a
		/// resource DLL known to be absent, so repeated resolve requests return null instead of
		/// recursing.
		/// </summary>
		static Dictionary<string, Assembly> loadedDlls = new Dictionary<string, Assembly>();

		/// <summary>
		/// Resolves an assembly from bootfromfs. When _extension is null the extension is split off
		/// _name ("boot.exe" gives "boot" and ".exe"). vm-viewer.dll goes through AsmLoadFile
		/// uncached; other names are cached. From a folder the file is loaded by path. From a zip
		/// its bytes are read from the archive and loaded with a PDB from the application folder or
		/// its parent; the parent's copy wins when both exist.
		/// </summary>
		static private Assembly AsmLoad(string _name, string _extension = ".dll") {

			Assembly assm = null;
			string name = _name;
			string extension = _extension;

			if (extension == null) {
				name = Path.GetFileNameWithoutExtension(_name);
				extension = Path.GetExtension(_name);
			}

			string appPath = Path.GetDirectoryName(Application.ExecutablePath);

			string fileName = name + extension;

			if (fileName == "vm-viewer.dll") {
				return AsmLoadFile(fileName);
			}

			if (loadedDlls.ContainsKey(fileName)) {
				return loadedDlls[fileName];
			}

			string externalFileName = null;

			LocateFile(fileName, ref externalFileName, "", false);
			byte[] pdbImage = null;


			if (externalFileName != null) {
				if (!bootfromfs.IsZip()) {
					// Check if we have native version or any other
					loadedDlls[fileName] = null; // Prevent Recursion problem
					assm = Assembly.LoadFrom(externalFileName);
					loadedDlls[fileName] = assm;
					return assm;

				} else {

					byte[] dllImage;

					if (bootfromfs.IsZip()) {

						string pdbInAppFolder = appPath + "\\" + name + ".pdb";
						if (File.Exists(pdbInAppFolder)) {
							pdbImage = File.ReadAllBytes(pdbInAppFolder);
						}

						string pdbInParentFolder = appPath + "\\..\\" + name + ".pdb";
						if (File.Exists(pdbInParentFolder)) {
							pdbImage = File.ReadAllBytes(pdbInParentFolder);
						}


					} else {
						string pdbName = Path.Combine(Path.GetDirectoryName(externalFileName), name + ".pdb");
						if (bootfromfs.FileExists(pdbName)) {
							pdbImage = File.ReadAllBytes(pdbName);
						}
					}
					dllImage = bootfromfs.ReadAllBytes(externalFileName);
					loadedDlls[fileName] = null; // Prevent Recursion problem

					if (pdbImage != null) {
						assm = Assembly.Load(dllImage, pdbImage);
					} else {
						assm = Assembly.Load(dllImage);
					}

					loadedDlls[fileName] = assm;
					return assm;
				}
			} else {
				// Missing satellite resource assemblies are expected; they are cached as null so
				// they are not searched again.
				if (fileName.EndsWith(".resources.dll", System.StringComparison.InvariantCultureIgnoreCase)) {
					loadedDlls[fileName] = null;
					return null; // It is normal that we cannot locate such file
				}
			}

			return null;
		}

		static Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args) {
			AssemblyName assemblyName = new AssemblyName(args.Name);

			return AsmLoad(assemblyName.Name, ".dll");
		}
	}
}
