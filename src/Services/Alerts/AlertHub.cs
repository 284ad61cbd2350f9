/*
 * Sends each alert to a desktop toast callback and, if enabled and configured, to email on a
 * background task. It drops any alert whose title was already sent within the last five minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using AppDashboard.Models;

namespace AppDashboard.Services.Alerts;

public sealed record AlertInfo(AlertLevel Level, string Title, string Message);

public sealed class AlertHub
{
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(5);

    private readonly GlobalSettings _settings;
    private readonly Action<AlertInfo> _toast;
    private readonly ConcurrentDictionary<string, DateTime> _recent = new();

    public AlertHub(GlobalSettings settings, Action<AlertInfo> toast)
    {
        _settings = settings;
        _toast = toast;
    }

    public void Handle(AlertInfo alert)
    {
        var now = DateTime.UtcNow;
        // For example, with the same title at 10:00 and 10:03, the second is dropped; one at 10:06
        // passes and restarts the window.
        if (_recent.TryGetValue(alert.Title, out var last) && now - last < Cooldown)
            return;
        _recent[alert.Title] = now;

        if (_settings.DesktopNotifications)
        {
            // A toast callback that throws is ignored, so email can still go out.
            try { _toast(alert); } catch { }
        }

        if (_settings.EmailAlertsEnabled && Mailer.IsConfigured(_settings))
        {
            var body = $"{alert.Message}\n\nMachine: {Environment.MachineName}\nWhen: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
            _ = Task.Run(() =>
            {
                if (Mailer.Send(_settings, "[Clinic Concierge] " + alert.Title, body))
                    Logger.Info($"Emailed alert: {alert.Title}", "Alert");
            });
        }
    }
}
