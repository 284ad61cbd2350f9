using System.Runtime.InteropServices;
using System.Text;

namespace AppDashboard.Services.Platform;

/// <summary>
/// The Win32 calls the platform code makes, declared in one place.
/// </summary>
internal static class Win32Native
{
    /// <summary>
    /// Enough to read a process's image path, and granted even for an elevated process when we
    /// are not elevated.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    public const uint WM_COPYGLOBALDATA = 0x0049;
    public const uint WM_COPYDATA = 0x004A;
    public const uint WM_DROPFILES = 0x0233;

    /// <summary>ChangeWindowMessageFilterEx action: let the message through to this window.</summary>
    public const uint MSGFLT_ALLOW = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct CHANGEFILTERSTRUCT
    {
        public uint cbSize;
        public uint ExtStatus;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    public static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, ref CHANGEFILTERSTRUCT pChangeFilterStruct);
}
