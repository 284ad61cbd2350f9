using System.Text;
using static AppDashboard.Services.Platform.Win32Native;

namespace AppDashboard.Services.Platform;

/// <summary>
/// What Windows says about a running process.
/// </summary>
public static class ProcessFacts
{
    /// <summary>
    /// The full path of the process's program file, or null when the process is gone or Windows
    /// will not say. Unlike Process.MainModule this also answers for an elevated process while we
    /// run with normal rights.
    /// </summary>
    public static string? ImagePathOf(int pid)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return null;

            var buffer = new StringBuilder(1024);
            uint size = (uint)buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
        }
        catch { return null; }
        finally
        {
            if (handle != IntPtr.Zero) CloseHandle(handle);
        }
    }
}
