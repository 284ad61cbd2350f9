using System.Runtime.InteropServices;
using static AppDashboard.Services.Platform.Win32Native;

namespace AppDashboard.Services.Platform;

/// <summary>
/// Lets files dragged from Explorer reach a window of ours while we run as administrator.
/// Windows (UIPI) drops the messages a drop is made of when they come from a process with lower
/// rights, such as Explorer, unless the window says it accepts them.
/// </summary>
internal static class UipiDragDrop
{
    private static readonly uint[] DropMessages = [WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA];

    /// <summary>
    /// Allows the drop messages into <paramref name="hwnd"/>. Nothing is changed when we are not
    /// elevated: Explorer's drops then arrive anyway.
    /// </summary>
    public static DropFilterOutcome AllowExplorerDrops(IntPtr hwnd)
    {
        if (!Elevation.IsElevated()) return DropFilterOutcome.NotElevated;
        if (hwnd == IntPtr.Zero) return DropFilterOutcome.NoWindowHandle;

        int allowed = 0;
        foreach (var message in DropMessages)
        {
            try
            {
                var info = new CHANGEFILTERSTRUCT { cbSize = (uint)Marshal.SizeOf<CHANGEFILTERSTRUCT>() };
                if (ChangeWindowMessageFilterEx(hwnd, message, MSGFLT_ALLOW, ref info)) allowed++;
            }
            catch { }
        }
        if (allowed == DropMessages.Length) return DropFilterOutcome.Allowed;

        Logger.Warn("Windows did not let every drop message through, so files dragged from Explorer may not "
            + "drop onto the dashboard while it runs as administrator.", nameof(UipiDragDrop));
        return DropFilterOutcome.PartlyAllowed;
    }
}
