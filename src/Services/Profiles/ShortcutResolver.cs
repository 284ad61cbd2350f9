namespace AppDashboard.Services.Profiles;

/// <summary>
/// Reads what a .lnk shortcut starts. Placeholder until the shortcut reads are written.
/// </summary>
public static class ShortcutResolver
{
    /// <summary>What a shortcut points at.</summary>
    public sealed record Shortcut(string Target);

    /// <summary>Null when the shortcut cannot be read.</summary>
    public static Shortcut? Resolve(string lnk) => throw new NotImplementedException();

    /// <summary>What to launch for a path: a shortcut's target, arguments and working directory,
    /// or the path itself.</summary>
    public static (string target, string? args, string? workingDir) ResolveLaunch(string path) =>
        throw new NotImplementedException();
}
