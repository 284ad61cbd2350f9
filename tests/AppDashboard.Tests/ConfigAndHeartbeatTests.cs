/*
 * Checks the JSON config store, the heartbeat file and the update handoff, each against files in a
 * fresh temporary folder, along with the contents of the built-in app template. The store test
 * traces its recovery rules. A missing file is created holding defaults. Unparseable text is
 * copied to a .bak file and then replaced. A literal null loads defaults and makes no backup.
 */
using AppDashboard.Models;
using AppDashboard.Services;

namespace AppDashboard.Tests;

public class ConfigAndHeartbeatTests
{
    /// <summary>
    /// Each call creates a new temporary subdirectory, so no two tests share a file.
    /// </summary>
    private static string Scratch(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("cc-i11-").FullName, name);

    [Fact]
    public void Config_store_defaults_round_trip_and_broken_files()
    {
        var path = Scratch("config.json");
        var store = new JsonConfigStore(path);

        Assert.Empty(store.Load().Apps);
        Assert.True(File.Exists(path));

        var cfg = DashboardConfig.CreateComputerRxTemplate();
        cfg.Settings.WebPortalPort = 9090;
        store.Save(cfg);
        // Enums are written by name, so the stop behaviour appears as quoted text rather than a
        // number.
        Assert.Contains("\"ForceTerminate\"", File.ReadAllText(path));
        var back = store.Load();
        Assert.Equal(cfg.Apps.Select(a => (a.Id, a.Name, a.StopBehavior)), back.Apps.Select(a => (a.Id, a.Name, a.StopBehavior)));
        Assert.Equal(9090, back.Settings.WebPortalPort);

        File.WriteAllText(path, "{ broken");
        Assert.Empty(store.Load().Apps);
        Assert.Equal("{ broken", File.ReadAllText(path + ".bak"));
        Assert.DoesNotContain("broken", File.ReadAllText(path));

        File.Delete(path + ".bak");
        File.WriteAllText(path, "null");
        // "null" is valid JSON, so it loads default settings, whose port is 8787, and no .bak is
        // written.
        Assert.Equal(8787, store.Load().Settings.WebPortalPort);
        Assert.False(File.Exists(path + ".bak"));
    }

    [Fact]
    public void Heartbeat_reads_back_a_beat_and_null_for_no_beat()
    {
        var path = Scratch("heartbeat");
        Assert.Null(Heartbeat.LastBeatUtc(path));

        // Beat returns true once it has written the file, and LastBeatUtc reads the time back with
        // UTC kind.
        Assert.True(new Heartbeat(path).Beat());
        var beat = Heartbeat.LastBeatUtc(path);
        Assert.Equal(DateTimeKind.Utc, beat!.Value.Kind);
        Assert.InRange(DateTime.UtcNow - beat.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));

        // Empty text and a negative number both read back as no beat.
        File.WriteAllText(path, "");
        Assert.Null(Heartbeat.LastBeatUtc(path));
        File.WriteAllText(path, "-5");
        Assert.Null(Heartbeat.LastBeatUtc(path));
    }

    [Fact]
    public void Update_handoff_round_trips_with_notes_on_one_capped_line()
    {
        var path = Scratch("handoff.json");
        // Versions are written with three parts, so 2.1 becomes 2.1.0. The notes are folded onto
        // one line: the CRLF and the tab become one space and the double space collapses. They are
        // then cut to 400 characters plus "...", which gives a length of 403.
        UpdateHandoff.Write(path, new Version(2, 1), new Version(2, 2, 3), "Fixes:\r\n\tlabel printing  " + new string('x', 500));

        var back = UpdateHandoff.Read(path)!;
        Assert.Equal(("2.1.0", "2.2.3"), (back.From, back.To));
        Assert.StartsWith("Fixes: label printing xxx", back.Notes);
        Assert.Equal(403, back.Notes!.Length);
        Assert.EndsWith("x...", back.Notes);
    }

    [Fact]
    public void ComputerRx_template_has_nine_pharmacy_apps_waiting_on_the_engine()
    {
        var apps = DashboardConfig.CreateComputerRxTemplate().Apps;

        // The template has nine apps under one drive folder, each with exactly one service
        // dependency, and exactly one app set to ForceTerminate.
        Assert.Equal(9, apps.Count);
        Assert.All(apps, a => Assert.StartsWith(@"H:\Pharmacy\", a.LaunchTarget));
        Assert.All(apps, a => Assert.Equal("Pervasive PSQL", Assert.Single(a.Dependencies).ServiceName));
        Assert.Equal("Internet Send", Assert.Single(apps, a => a.StopBehavior == StopBehavior.ForceTerminate).Name);
    }
}
