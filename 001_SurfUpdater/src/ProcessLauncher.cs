/*
 * Starts an executable as a separate process. It first tries to create the process with a
 * duplicated token taken from an explorer process in the caller's session. If that fails or
 * throws, it falls back to handing the quoted path to explorer.exe through the shell. Start
 * returns false only when the file is missing or both ways fail.
 */
#nullable disable
using System;
namespace SurfUpdater;
internal static class ProcessLauncher
{
    /// <summary>
    /// Unicode sequential layout in the Win32 STARTUPINFOW field order. cb must hold the marshalled
    /// size before use.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    private struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existing, uint access, nint tokenAttributes, int impersonationLevel, int tokenType, out nint primary);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(nint token, uint logonFlags, string applicationName, string commandLine, uint creationFlags, nint environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = false)]
    private static extern bool CloseHandle(nint handle);
    public static bool Start(string exe)
    {
        try
        {
            if (!System.IO.File.Exists(exe)) return false;
            if (TryStartWithExplorerToken(exe)) return true;
        }
        catch { }
        // True here only means explorer.exe was launched with the path, not that the target
        // program actually started.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = true }); return true; }
        catch { return false; }
    }
    /// <summary>
    /// Takes the first explorer process in the current session, opens its token, duplicates it as a
    /// primary token and creates the program with it, using the program's folder as the working
    /// directory. Any failed call returns false.
    /// </summary>
    private static bool TryStartWithExplorerToken(string exe)
    {
        int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        using var explorer = System.Linq.Enumerable.FirstOrDefault(System.Diagnostics.Process.GetProcessesByName("explorer"), p => p.SessionId == session);
        if (explorer is null) return false;
        nint handle = OpenProcess(0x00001000, false, explorer.Id);
        if (handle == IntPtr.Zero) return false;
        nint existing = IntPtr.Zero, primary = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(handle, 0x0001 | 0x0002 | 0x0008, out existing)) return false;
            if (!DuplicateTokenEx(existing, 0x000F01FF, IntPtr.Zero, 2, 1, out primary)) return false;
            var si = new STARTUPINFO { cb = System.Runtime.InteropServices.Marshal.SizeOf<STARTUPINFO>() };
            // The command line repeats the quoted path, so the new program sees its own path as
            // the first argument.
            if (!CreateProcessWithTokenW(primary, 1, exe, $"\"{exe}\"", 0, IntPtr.Zero, System.IO.Path.GetDirectoryName(exe) ?? "", ref si, out var pi)) return false;
            // The new process is not waited on, so its process and thread handles are closed at
            // once.
            try { if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess); if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread); } catch { }
            return true;
        }
        finally { if (primary != IntPtr.Zero) CloseHandle(primary); if (existing != IntPtr.Zero) CloseHandle(existing); CloseHandle(handle); }
    }
}
