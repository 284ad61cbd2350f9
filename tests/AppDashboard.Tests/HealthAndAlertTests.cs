/*
 * Covers three small pieces. HealthSummary rolls a list of app statuses into a state, a headline
 * and a detail line. AlertHub decides when to raise a desktop toast. NaturalComparer orders names.
 */
using AppDashboard.Models;
using AppDashboard.Services.Alerts;
using AppDashboard.ViewModels;
using static AppDashboard.Models.AppStatus;

namespace AppDashboard.Tests;

public class HealthAndAlertTests
{
    [Fact]
    public void Health_summary_rolls_up_the_app_statuses()
    {
        // In maintenance, no apps gives Idle, but any apps give Paused, and only the stopped app
        // counts as intentionally stopped.
        Assert.Equal(RollupState.Idle, HealthSummary.Of([], maintenance: true).State);
        Assert.Equal(new HealthSummary(RollupState.Paused, "Maintenance Mode", "Supervision paused · 1 app intentionally stopped"),
            HealthSummary.Of([Stopped, Failed, Running], maintenance: true));
        // A failed app makes the state Failed; the detail then lists the counts as running,
        // failed, stopped.
        Assert.Equal(new HealthSummary(RollupState.Failed, "1 app needs attention", "3 running · 1 failed · 1 stopped"),
            HealthSummary.Of([Running, Failed, Stopped, Running, Running], false));
        // With no failure and not all running, the state is Attention, Backoff shows as
        // "retrying", and the detail ends "checked just now".
        Assert.Equal(new HealthSummary(RollupState.Attention, "1 of 6 running",
                "1 retrying · 1 starting · 1 waiting · 1 stopping · 1 stopped · checked just now"),
            HealthSummary.Of([Stopped, Stopping, Waiting, Running, Starting, Backoff], false));
        Assert.Equal(new HealthSummary(RollupState.Healthy, "All apps running", "Attending 2 apps · checked just now"),
            HealthSummary.Of([Running, Running], false));
    }

    [Fact]
    public void Alert_hub_toasts_once_per_title_and_only_with_notifications_on()
    {
        var settings = new GlobalSettings();
        var toasts = new List<string>();
        var hub = new AlertHub(settings, a => toasts.Add(a.Message));

        // The second alert with the same title is not toasted. Once DesktopNotifications is off, a
        // new title is not toasted either.
        hub.Handle(new AlertInfo(AlertLevel.Critical, "WinRx keeps crashing", "first"));
        hub.Handle(new AlertInfo(AlertLevel.Critical, "WinRx keeps crashing", "second"));
        settings.DesktopNotifications = false;
        hub.Handle(new AlertInfo(AlertLevel.Warning, "Spooler stopped", "third"));

        Assert.Equal(["first"], toasts);
    }

    [Fact]
    public void Natural_order_numbers_case_zeros_and_nulls()
    {
        // Null sorts first, and a name sorts before the same name with a number. Numbers compare
        // by value, letter case is ignored, and leading zeros do not count.
        var names = new List<string?> { "App 10", "app 2", null, "App 1", "App" };
        names.Sort(NaturalComparer.Instance.Compare);

        Assert.Equal([null, "App", "App 1", "app 2", "App 10"], names);
        Assert.Equal(0, NaturalComparer.Instance.Compare("Lane 007", "lane 7"));
    }
}
