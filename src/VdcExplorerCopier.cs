namespace FSUtilsNS {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;

	/// <summary>Finds vdc-explorer.exe where FSUtils boots it from and copies it out with what it needs.</summary>
	public static class VdcExplorerCopier {
		/// <summary>
		/// Adds the names, relative to folder, of the DLLs there that cannot be loaded from a byte
		/// array: native and mixed-mode ones. bIncludeManaged adds the IL-only ones too.
		/// </summary>
		public static void GetNativeDlls(AnyFolder fs, string folder, ref List<string> nativeDlls, bool bIncludeManaged, bool bRecursive) {
			foreach (string dll in fs.GetFileList(folder, "*.dll", bRecursive ? "" : "current")) {
				if (nativeDlls.Contains(dll, StringComparer.OrdinalIgnoreCase))
					continue;
				if (bIncludeManaged || !IsILOnly(fs.ReadAllBytes(Path.Combine(folder, dll))))
					nativeDlls.Add(dll);
			}
		}

		/// <summary>Whether the PE image has a CLI header with the IL-only flag.</summary>
		static bool IsILOnly(byte[] image) {
			try {
				int pe = BitConverter.ToInt32(image, 0x3c);
				if (BitConverter.ToUInt32(image, pe) != 0x4550)
					return false;
				int sections = BitConverter.ToUInt16(image, pe + 6);
				int optionalHeader = pe + 24;
				int optionalHeaderSize = BitConverter.ToUInt16(image, pe + 20);
				bool bPE32Plus = BitConverter.ToUInt16(image, optionalHeader) == 0x20b;
				if (BitConverter.ToInt32(image, optionalHeader + (bPE32Plus ? 108 : 92)) <= 14)
					return false;
				int cliHeader = BitConverter.ToInt32(image, optionalHeader + (bPE32Plus ? 112 : 96) + 14 * 8);
				for (int i = 0, section = optionalHeader + optionalHeaderSize; i < sections && cliHeader != 0; i++, section += 40) {
					int address = BitConverter.ToInt32(image, section + 12);
					int rawSize = BitConverter.ToInt32(image, section + 16);
					if (cliHeader >= address && cliHeader < address + rawSize) {
						int flags = BitConverter.ToInt32(image, cliHeader - address + BitConverter.ToInt32(image, section + 20) + 16);
						return (flags & 1) != 0;
					}
				}
			} catch (ArgumentException) {
				// Too short to be a PE image.
			}
			return false;
		}

		/// <summary>
		/// Copies vdc-explorer.exe, found as the boot finds it, into targetFolder as exeName; with
		/// bCopyFeaturesFile the features file beside it and with bCopyDlls every DLL beside it.
		/// </summary>
		public static bool CopyVdcExplorers(string targetFolder, string exeName, ref string foundName, bool bShowError, bool bTakeFirst,
			string featuresFile, bool bCopyFeaturesFile, bool bCopyDlls) {
			AnyFolder fs = FSUtils.bootfromfs;
			FSUtils.LocateFile("*.exe", ref foundName, "vdc-explorer.exe", bShowError, bTakeFirst);
			if (foundName == null)
				return false;

			string folder = Path.GetDirectoryName(foundName);
			bool bSucceeded = FSUtils.CopyFile(fs, LocalFolder.Instance, foundName, Path.Combine(targetFolder, exeName));

			string features = Path.Combine(folder, featuresFile);
			if (bSucceeded && bCopyFeaturesFile && fs.FileExists(features))
				bSucceeded = FSUtils.CopyFile(fs, LocalFolder.Instance, features, Path.Combine(targetFolder, featuresFile));

			if (bSucceeded && bCopyDlls) {
				List<string> dlls = new List<string>();
				GetNativeDlls(fs, folder, ref dlls, true, false);
				foreach (string dll in dlls) {
					if (!FSUtils.CopyFile(fs, LocalFolder.Instance, Path.Combine(folder, dll), Path.Combine(targetFolder, dll)))
						return false;
				}
			}
			return bSucceeded;
		}
	}
}
