/*
 * Tests the update flow of UpdateService, its handoff classification and the watchdog heartbeat
 * check against temporary files and a local HTTP server. The check test serves its feed from a
 * background loop that reads the captured manifest string and bumps two hit counters. The test
 * then rewrites that string between CheckAsync calls and asserts on the counters. Its steps run in
 * order, and each assertion counts on the hits from the steps before it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AppDashboard.Models;
using AppDashboard.Services;

namespace AppDashboard.Tests;

public class UpdateTests
{
    [Fact]
    public void Versions_parse_with_or_without_v_and_missing_parts_count_as_zero()
    {
        Assert.True(UpdateService.TryParseVersion("2.1", out var two));
        Assert.True(UpdateService.TryParseVersion("2.1.0", out var three));
        Assert.True(UpdateService.TryParseVersion("v2.1.0", out var prefixed));
        Assert.Equal(UpdateService.Norm(two), UpdateService.Norm(three));
        Assert.Equal(UpdateService.Norm(three), UpdateService.Norm(prefixed));
        Assert.Equal(UpdateService.Norm(UpdateService.CurrentVersion), UpdateService.Norm(two));
        Assert.True(UpdateService.Norm(new Version(2, 1, 1)) > UpdateService.Norm(two));
        Assert.False(UpdateService.TryParseVersion("latest", out _));
    }

    [Fact]
    public async Task Check_downloads_a_newer_installer_and_holds_back_a_failed_version()
    {
        // Binding port 0 lets the OS pick a free port. The port is read and the probe is stopped
        // so HttpListener can take that port in a fixed prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        var installer = "MZ this is no real Setup"u8.ToArray();
        string manifest = "";
        int feedHits = 0, installerHits = 0;
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // Each request to /setup.exe gets the installer bytes and each other path gets the current
        // manifest. The loop ends when GetContextAsync throws once the listener is disposed.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                bool isInstaller = ctx.Request.Url!.AbsolutePath == "/setup.exe";
                if (isInstaller) installerHits++; else feedHits++;
                var body = isInstaller ? installer : Encoding.UTF8.GetBytes(manifest);
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // The manifest gives the version and notes, and points the entry under
        // UpdateService.PlatformKey at this server's setup.exe.
        string Manifest(string version) => JsonSerializer.Serialize(new
        {
            version,
            notes = "Faster start.",
            platforms = new Dictionary<string, object> { [UpdateService.PlatformKey] = new { url = prefix + "setup.exe" } },
        });

        UpdateHandoff? handedOff = null;
        var settings = new GlobalSettings { UpdateFeedUrl = prefix + "update.json", AutoUpdate = false };
        // The callback only records a handoff, so a null handedOff afterwards shows that no
        // install was handed off.
        var updater = new UpdateService(settings, h => handedOff = h);

        // AutoUpdate off: the feed is not even read.
        manifest = Manifest("9.0.0");
        await updater.CheckAsync(default);
        Assert.Equal(0, feedHits);

        // A newer version is downloaded; its installer cannot start here, so that is a recorded failure.
        settings.AutoUpdate = true;
        await updater.CheckAsync(default);
        Assert.Equal(1, installerHits);
        // The downloaded file's name carries its version, which lets the glob find it.
        Assert.Single(Directory.GetFiles(UpdateService.UpdatesDir, "*9.0.0*"));
        Assert.Null(handedOff);
        Assert.Null(UpdateHandoff.Read());
        Assert.False(UpdateLock.IsActive());
        UpdateService.LogPriorUpdateFailures();
        // TodaysLog reads the entry that LogPriorUpdateFailures just wrote.
        Assert.Contains("An earlier update to 9.0.0 failed", TodaysLog());

        // Within the cooldown the same version is not downloaded again.
        await updater.CheckAsync(default);
        Assert.Equal(1, installerHits);

        // The same or an older version downloads nothing.
        manifest = Manifest("2.1");
        await updater.CheckAsync(default);
        manifest = Manifest("v1.9.0");
        await updater.CheckAsync(default);
        // Feed reads are 0 with AutoUpdate off, then 1 for the download, 2 during the cooldown, 3
        // for 2.1 and 4 for v1.9.0, so every check after AutoUpdate was set read the feed.
        Assert.Equal(4, feedHits);
        Assert.Equal(1, installerHits);

        // After the cleanup no file matching Setup is left in UpdatesDir.
        UpdateService.CleanupStale();
        Assert.Empty(Directory.GetFiles(UpdateService.UpdatesDir, "*Setup*"));
    }

    [Fact]
    public void A_leftover_handoff_is_classified_by_version_lock_and_age()
    {
        // A unique path keeps this handoff file apart from UpdateHandoff's default location, which
        // the check test asserts stays empty.
        var path = Path.Combine(Path.GetTempPath(), "cc-handoff-" + Guid.NewGuid().ToString("N") + ".json");
        var current = UpdateService.CurrentVersion;
        UpdateHandoff.Write(path, new Version(2, 0, 0), new Version(2, 2, 0), "notes");
        var newer = UpdateHandoff.Read(path);
        UpdateHandoff.Clear(path);
        var now = DateTime.UtcNow;
        // To is 2.1, which the first test shows normalizes equal to CurrentVersion.
        var installed = new UpdateHandoff { From = "2.0.0", To = "2.1", StartedUtc = now };

        Assert.Equal(UpdateReport.Nothing, UpdateHandoff.Classify(null, current, false, now));
        Assert.Equal(UpdateReport.Installed, UpdateHandoff.Classify(installed, current, true, now));
        // A To above the current version with the third argument true reads as still applying.
        // With it false, the update did not install.
        Assert.Equal(UpdateReport.StillApplying, UpdateHandoff.Classify(newer, current, true, now));
        Assert.Equal(UpdateReport.DidNotInstall, UpdateHandoff.Classify(newer, current, false, now));
        // One minute past FailedRetryCooldown, the leftover handoff is no longer reported.
        Assert.Equal(UpdateReport.Nothing, UpdateHandoff.Classify(newer, current, false, now + UpdateService.FailedRetryCooldown + TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void Watchdog_restarts_only_on_a_stale_heartbeat()
    {
        var path = Path.Combine(Path.GetTempPath(), "cc-heartbeat-" + Guid.NewGuid().ToString("N"));
        // A heartbeat file that does not exist yet does not trigger a restart.
        Assert.False(Watchdog.NeedsRestart(path, DateTime.UtcNow));

        Assert.True(new Heartbeat(path).Beat());
        Assert.False(Watchdog.NeedsRestart(path, DateTime.UtcNow));
        // A beat counts as stale only once StaleAfter has passed; here it is five seconds over.
        Assert.True(Watchdog.NeedsRestart(path, DateTime.UtcNow + Watchdog.StaleAfter + TimeSpan.FromSeconds(5)));
        File.Delete(path);
    }

    private static string TodaysLog()
    {
        var file = Path.Combine(Logger.Directory, $"concierge-{DateTime.Now:yyyy-MM-dd}.log");
        // FileShare.ReadWrite lets this read open the file even if the logger still holds it open
        // for writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }
}
