/*
 * Turns drive-letter paths into UNC form by asking the Windows networking API which remote share a
 * letter is mapped to. Paths already in UNC form, paths not of the X:\ shape and paths on unmapped
 * letters come back trimmed but otherwise unchanged, and IsMapped relies on that.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AppDashboard.Services.Platform;

public static class MappedDrives
{
    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetGetConnectionW")]
    private static extern int WNetGetConnection(
        string lpLocalName,
        StringBuilder lpRemoteName,
        ref int lpnLength);

    private const int NoError = 0;
    private const int ErrorMoreData = 234;

    public static string ToUnc(string? path)
    {
        // Null becomes an empty string; a blank path is returned as given, untrimmed.
        if (string.IsNullOrWhiteSpace(path)) return path ?? "";

        var p = path.Trim();
        if (p.StartsWith(@"\\", StringComparison.Ordinal)) return p;
        // Needs "X:\" or "X:/", so a bare "H:" or "H:file" is returned as is.
        if (p.Length < 3 || p[1] != ':' || (p[2] != '\\' && p[2] != '/')) return p;
        if (!char.IsLetter(p[0])) return p;

        var unc = RemoteNameOf(p[..2]);
        // If "H:" maps to "\\srv\share", then "H:\Data\a.db" becomes "\\srv\share\Data\a.db".
        if (string.IsNullOrEmpty(unc)) return p;

        // <drive>:\rest becomes \\server\path\rest
        return unc.TrimEnd('\\') + p[2..];
    }

    public static bool IsMapped(string? path) =>
        !string.IsNullOrWhiteSpace(path) && !string.Equals(ToUnc(path), path.Trim(), StringComparison.Ordinal);

    private static string? RemoteNameOf(string driveLetterAndColon)
    {
        try
        {
            // Length is in characters. On ERROR_MORE_DATA the call writes the required size into
            // length, and one retry is made with that size.
            int length = 512;
            var buffer = new StringBuilder(length);
            int result = WNetGetConnection(driveLetterAndColon, buffer, ref length);

            if (result == ErrorMoreData)
            {
                buffer = new StringBuilder(length);
                result = WNetGetConnection(driveLetterAndColon, buffer, ref length);
            }

            // ERROR_NOT_CONNECTED (2250) just means the letter is local
            return result == NoError ? buffer.ToString() : null;
        }
        catch
        {
            // Interop failures are treated as "not mapped".
            return null;
        }
    }
}
