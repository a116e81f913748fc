/*
 * Small Windows helpers: a raw window handle wrapped as an owner for forms, a check whether a
 * process runs as 64 bit, and a lookup of the parent process. The check on another process and the
 * parent lookup both call native Windows functions through P/Invoke.
 */
namespace FSUtilsNS {
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;

	/// <summary>A window handle as an owner for forms.</summary>
	public class HWND : IWin32Window {
		public HWND(IntPtr handle) {
			Handle = handle;
		}

		public IntPtr Handle { get; set; }
	}

	public static class WindowsApi {
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

		/// <summary>Whether the process (null: the current one) runs as 64 bit.</summary>
		public static bool Is64BitProcess(Process process) {
			if (process == null)
				return Environment.Is64BitProcess;
			bool bWow64;
			// On a 64-bit system a process running under WOW64 is 32 bit and any other is 64 bit;
			// a failed IsWow64Process call counts as 64 bit. On a 32-bit system the answer is
			// false.
			return Environment.Is64BitOperatingSystem && !(IsWow64Process(process.Handle, out bWow64) && bWow64);
		}
	}

	public static class ParentProcessUtilities {
		[StructLayout(LayoutKind.Sequential)]
		struct ProcessBasicInformation {
			public IntPtr ExitStatus;
			public IntPtr PebBaseAddress;
			public IntPtr AffinityMask;
			public IntPtr BasePriority;
			public IntPtr UniqueProcessId;
			public IntPtr InheritedFromUniqueProcessId;
		}

		[DllImport("ntdll.dll")]
		static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

		/// <summary>The process that started the current one.</summary>
		public static Process GetParentProcess() {
			ProcessBasicInformation info = new ProcessBasicInformation();
			int returnLength;
			// Information class 0 fills the basic information struct, whose last field holds the
			// parent's process id; a nonzero status is thrown as the error code.
			int status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out returnLength);
			if (status != 0)
				throw new Win32Exception(status);
			return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
		}
	}
}
