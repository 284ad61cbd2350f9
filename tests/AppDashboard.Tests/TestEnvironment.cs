using System.Runtime.CompilerServices;

namespace AppDashboard.Tests;

/// <summary>
/// Points the user folders at a fresh temporary folder before any test runs, so AppPaths (config,
/// logs, fixes, routines, updates) never touch the real ones.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }
}
