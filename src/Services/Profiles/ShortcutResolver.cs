using System.IO;
using System.Runtime.InteropServices;

namespace AppDashboard.Services.Profiles;

/// <summary>
/// Reads what a .lnk shortcut starts, through the Windows shell's link object (WScript.Shell).
/// </summary>
public static class ShortcutResolver
{
    /// <summary>What a shortcut points at, with the arguments and working directory it carries
    /// (null when blank).</summary>
    public sealed record Shortcut(string Target, string? Arguments = null, string? WorkingDirectory = null);

    /// <summary>Null when the shortcut cannot be read or points at nothing (the shell answers an
    /// empty target for a missing or broken file).</summary>
    public static Shortcut? Resolve(string lnk)
    {
        object? shell = null, link = null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            shell = Activator.CreateInstance(type);
            link = ((dynamic)shell!).CreateShortcut(lnk);
            dynamic l = link!;
            string target = l.TargetPath ?? "";
            string args = l.Arguments ?? "";
            string dir = l.WorkingDirectory ?? "";
            if (string.IsNullOrWhiteSpace(target)) return null;
            return new Shortcut(target,
                string.IsNullOrWhiteSpace(args) ? null : args,
                string.IsNullOrWhiteSpace(dir) ? null : dir);
        }
        catch { return null; }
        finally
        {
            if (link is not null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>What to launch for a path: a shortcut's target, arguments and working directory,
    /// or the path itself (no arguments) when it is not a .lnk or the shortcut cannot be read.</summary>
    public static (string target, string? args, string? workingDir) ResolveLaunch(string path)
    {
        if (!Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            return (path, null, null);
        var s = Resolve(path);
        return s is null ? (path, null, null) : (s.Target, s.Arguments, s.WorkingDirectory);
    }
}
