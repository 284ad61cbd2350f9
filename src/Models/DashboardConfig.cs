/*
 * Holds the dashboard's configuration: machine name, global settings and managed apps. It also has
 * factories for an empty config and for a preset app list. The preset builds every app through a
 * local helper that puts its executable under one fixed folder and gives it a service dependency
 * with a ten-second delay.
 */
using System.Collections.Generic;

namespace AppDashboard.Models;

public sealed class DashboardConfig
{
    public string MachineName { get; set; } = System.Environment.MachineName;
    public GlobalSettings Settings { get; set; } = new();

    public List<ManagedApp> Apps { get; set; } = new();

    public static DashboardConfig CreateDefault() => new();

    public static DashboardConfig CreateComputerRxTemplate()
    {
        // Apps + dependencies only. Automation, schedules, and maintenance
        // actions are left empty.
        static ServiceDependency pervasive() => new() { ServiceName = "Pervasive PSQL", DelaySeconds = 10 };
        // Unless overridden, an app gets no auto-restart and a graceful stop; each call creates a
        // fresh dependency object, so apps share none.
        static ManagedApp App(string name, string exe, string cat,
            bool auto = false, StopBehavior stop = StopBehavior.Graceful)
        {
            // For example, "winrx.exe" becomes H:\Pharmacy\winrx.exe.
            var a = new ManagedApp { Name = name, LaunchTarget = @"H:\Pharmacy\" + exe, Category = cat, AutoRestart = auto, StopBehavior = stop };
            a.Dependencies.Add(pervasive());
            return a;
        }

        var cfg = new DashboardConfig();
        cfg.Apps.Add(App("WinRx",           "winrx.exe",              "core"));
        cfg.Apps.Add(App("IVR Interface",   "IVRInterface.exe",       "ivr",      auto: true));
        cfg.Apps.Add(App("SureScripts",     "surescripts.exe",        "erx",      auto: true));
        cfg.Apps.Add(App("Label Print",     "RxLabelPrt.exe",         "print",    auto: true));
        // Internet Send is the only preset app that is force-terminated on stop.
        cfg.Apps.Add(App("Internet Send",   "TcpSnd.exe",             "exchange", stop: StopBehavior.ForceTerminate));
        cfg.Apps.Add(App("Web Refill",      "Webrefill.exe",          "web",      auto: true));
        cfg.Apps.Add(App("ScriptPro",       "scriptpro.exe",          "robotics"));
        cfg.Apps.Add(App("DocFax",          "DocFax.exe",             "fax"));
        cfg.Apps.Add(App("Point of Sale",   "pos.exe",                "pos"));
        return cfg;
    }
}
