/*
 * Describes one app to launch and watch, with its launch details, category, restart, admin and
 * stop choices, and the services it depends on.
 */
using System.Collections.Generic;
using System.IO;

namespace AppDashboard.Models;

public sealed class ManagedApp
{
    /// <summary>
    /// The Id is the first eight characters of a new GUID in "n" format, so it is lowercase hex
    /// with no hyphens.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("n")[..8];
    public string Name { get; set; } = "";
    public string LaunchTarget { get; set; } = "";
    public string? WorkingDirectory { get; set; }
    public string Arguments { get; set; } = "";

    public string? WatchProcessName { get; set; }

    /// <summary>
    /// Uses WatchProcessName when it has text and LaunchTarget otherwise, then keeps the file name
    /// without its extension; for example, C:\Tools\app.exe gives app.
    /// </summary>
    public string ProcessKey =>
        Path.GetFileNameWithoutExtension(
            string.IsNullOrWhiteSpace(WatchProcessName) ? LaunchTarget : WatchProcessName!)!
        ?? "";

    public string Category { get; set; } = "core";
    public bool AutoRestart { get; set; }
    public bool NeedsAdmin { get; set; }
    public StopBehavior StopBehavior { get; set; } = StopBehavior.Graceful;
    public List<ServiceDependency> Dependencies { get; set; } = new();
}

public sealed class ServiceDependency
{
    public string ServiceName { get; set; } = "";
    public int DelaySeconds { get; set; } = 10;
}
