using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppDashboard.Models;
using SDP = System.Diagnostics.Process;

namespace AppDashboard.Services
{
    /// <summary>
    /// The icon shown for each managed app, taken from the program file it points at -
    /// the same icon Explorer would draw for it.
    /// <para>
    /// This is what turns the Dashboard from a wall of two-letter coloured squares into
    /// software a person on the desk can recognise at a glance.
    /// </para>
    /// </summary>
    public static class AppIconProvider
    {
        private const uint SHGFI_ICON = 0x000000100;
        /// <summary>
        /// The value is zero, so OR-ing it in changes nothing. It only names the size being asked
        /// for.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x000000000;

        /// <summary>
        /// "What should this card's icon be taken from?" - the question only.
        /// <para>
        /// That is the core's concern. Reading it off a running process is Windows's concern,
        /// and it lives in <see cref="WatchedImagePath"/> below, which is the only place
        /// <see cref="System.Diagnostics"/> appears in this file.
        /// </para>
        /// </summary>
        public static string SourceFor(ManagedApp app)
        {
            // A null target becomes empty, which Get treats as "no icon".
            string launch = app.LaunchTarget ?? "";
            if (string.IsNullOrWhiteSpace(app.WatchProcessName)) return launch;

            // An icon is a property of the program that owns a window. A .cmd wrapper owns
            // nothing, so there is nothing to ask it - and the watched process is how the
            // target is already known.
            string ext = Path.GetExtension(launch);
            // The comparison ignores case, so "START.CMD" counts as a wrapper.
            if (!ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".bat", StringComparison.OrdinalIgnoreCase))
                return launch;

            // A wrapper script stands in front of the real program, so its icon must come
            // from the LIVE process - reflecting what is actually running. The named target
            // is only the waiting/offline face.
            return WatchedImagePath(app) ?? launch;
        }

        /// <summary>Image path of a process by executable name, or null.</summary>
        private static string? WatchedImagePath(ManagedApp app)
        {
            // The lookup is by ProcessKey, not by WatchProcessName. GetProcessesByName matches the
            // bare name without path or extension.
            string name = app.ProcessKey;
            if (string.IsNullOrWhiteSpace(name)) return null;

            SDP[] procs;
            try { procs = SDP.GetProcessesByName(name); }
            catch { return null; }

            try
            {
                foreach (var proc in procs)
                {
                    int pid;
                    // Reading Id can throw; such an entry is skipped.
                    try { pid = proc.Id; } catch { continue; }
                    string? path = Platform.ProcessFacts.ImagePathOf(pid);
                    // The first process with a readable image path wins, in whatever order the OS
                    // listed them.
                    if (!string.IsNullOrWhiteSpace(path)) return path;
                }
                return null;
            }
            finally
            {
                // Every Process in the listing is disposed, including after the early return
                // above.
                foreach (var proc in procs) proc.Dispose();
            }
        }

        /// <summary>
        /// A 32x32 WPF <see cref="ImageSource"/> for the file, or null if it has no icon.
        /// Frozen, so it can be shared across every Items control that shows the column.
        /// </summary>
        public static ImageSource? Get(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var info = new SHFILEINFO();
                var hr = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info),
                                       SHGFI_ICON | SHGFI_LARGEICON);
                // A zero result or a zero handle means the shell has no icon for the path.
                if (hr == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;

                try
                {
                    var source = Imaging.CreateBitmapSourceFromHIcon(
                        info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing also allows the image to be used from threads other than the one
                    // that built it.
                    source.Freeze();
                    return source;
                }
                finally
                {
                    // SHGetFileInfo hands over an HICON that the caller must destroy. It is
                    // released only after the bitmap has been built from it.
                    DestroyIcon(info.hIcon);
                }
            }
            catch
            {
                return null;   // never worth an exception per card bind; initials cover it
            }
        }

        /// <summary>
        /// The layout must match shell32's Unicode structure: 260 characters for the display name,
        /// 80 for the type name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string? szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string? szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
                                                   ref SHFILEINFO psfi, uint cbSizeFileInfo,
                                                   uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
