/*
 * Stand-in for the Windows API calls FSUtils makes (user32.dll, ntdll.dll), for Mono on Linux.
 * Not a Windows API: App.config maps those DLL names here with os="!windows", so Windows is untouched.
 * It does the calls' real work as far as Linux has it: there is no foreground window, and the
 * parent of the calling process is getppid().
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

/* user32 GetForegroundWindow: no window of Windows is in the foreground. */
void *GetForegroundWindow(void)
{
	return 0;
}

/* user32 ShowWindow: there is no such window, so nothing was visible before. */
int ShowWindow(void *hWnd, int nCmdShow)
{
	(void)hWnd;
	(void)nCmdShow;
	return 0;
}

/* ntdll NtQueryInformationProcess, ProcessBasicInformation (class 0) of the calling process:
 * six pointer-sized fields, the process id in the fifth and its parent's id in the sixth. */
int NtQueryInformationProcess(void *process, int infoClass, void *info, int length, int *returnLength)
{
	intptr_t *fields = info;
	(void)process;
	if (infoClass != 0)
		return (int)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
	if (length < (int)(6 * sizeof(intptr_t)))
		return (int)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
	memset(fields, 0, 6 * sizeof(intptr_t));
	fields[4] = getpid();
	fields[5] = getppid();
	if (returnLength)
		*returnLength = 6 * sizeof(intptr_t);
	return 0;
}
