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
        // GetFolderPath answers "" for a folder that does not exist, so both are made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }
}
