using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using AppDashboard.Models;
using AppDashboard.Services;
using AppDashboard.Services.Alerts;
using AppDashboard.ViewModels;

namespace AppDashboard.Tray
{
    /// <summary>
    /// The tray icon. Double-click opens the dashboard, it pops up a balloon for alerts,
    /// and the right-click menu does everything without opening the window. Closing the
    /// window hides it, but "Exit" is the only path that actually stops the monitor. 
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _maintenanceItem;
        private readonly MainViewModel _vm;
        private readonly Window _window;

        // The icon currently on the NotifyIcon, so HICONs don't leak.
        private Icon? _current;
        /// <summary>
        /// The last (state, theme, size) drawn. UpdateVisual reloads the icon only when this
        /// changes, while the tooltip and menu tick still update on every call.
        /// </summary>
        private (RollupState State, bool LightTaskbar, int Size)? _shown;

        public TrayIcon(MainViewModel vm, Window window)
        {
            _vm = vm;
            _window = window;

            var menu = new ContextMenuStrip();

            var open = new ToolStripMenuItem("Open Dashboard", null, (_, _) => ShowWindow());
            // Bold marks the default action, the same one a double-click performs.
            open.Font = new Font(open.Font, System.Drawing.FontStyle.Bold);
            var logs = new ToolStripMenuItem("View logs", null, (_, _) => OpenLogs());
            _maintenanceItem = new ToolStripMenuItem("Maintenance Mode", null,
                                                     (_, _) => ToggleMaintenance());
            // Exit goes through App.RequestShutdown, not through closing the window, which only
            // hides it.
            var exit = new ToolStripMenuItem("Exit", null, (_, _) => App.RequestShutdown());

            // Deliberately not: Start all / Stop all / Restart all. "Stop all" is too dangerous a one-click control,
            // and on a workstation where the whole job is to keep some 
            // program running, stopping the lot at once with one click is exactly what 
            // maintenance mode is for - a second menu item duplicating just that thing less safely.

            menu.Items.Add(open);
            menu.Items.Add(logs);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_maintenanceItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);

            _icon = new NotifyIcon
            {
                Visible = true,
                ContextMenuStrip = menu,
                Text = "Clinic Concierge"
            };
            _icon.DoubleClick += (_, _) => ShowWindow();

            _vm.PropertyChanged += OnVmChanged;
            // SystemEvents is static and keeps this instance alive until Dispose unsubscribes.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            UpdateVisual();
        }

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property changed, so the icon is refreshed
            // then too.
            if (string.IsNullOrEmpty(e.PropertyName) ||
                e.PropertyName is nameof(MainViewModel.RollupTitle)
                               or nameof(MainViewModel.RollupState)
                               or nameof(MainViewModel.MaintenanceOn))
                UpdateVisual();
        }

        private void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // General and Color (Settings->Personalization->Colors), VisualStyle (theme change).
            // Marshal to the UI thread.
            if (e.Category == Microsoft.Win32.UserPreferenceCategory.General ||
                e.Category == Microsoft.Win32.UserPreferenceCategory.Color ||
                e.Category == Microsoft.Win32.UserPreferenceCategory.VisualStyle)
            {
                // BeginInvoke queues the update without blocking the thread that raised the event.
                _window.Dispatcher.BeginInvoke(new Action(UpdateVisual));
            }
        }

        private void UpdateVisual()
        {
            _maintenanceItem.Checked = _vm.MaintenanceOn;
            // The tooltip is capped at 63 characters.
            var tip = "Clinic Concierge: " + _vm.RollupTitle;
            // For example, a 70-character tip keeps only its first 63 characters.
            _icon.Text = tip.Length > 63 ? tip[..63] : tip;

            var state = _vm.RollupState;
            bool light = TaskbarIsLight();
            // Size the tray icon to the machine's small-icon metric rather than hardcoding
            // 16: a 4K or scaled display wants 32. SmallIconSize re-reads on DPI changes.
            int size = System.Windows.Forms.SystemInformation.SmallIconSize.Width;
            var key = (state, light, size);
            // On the first call _shown is null, so the comparison fails and the icon always loads.
            if (_shown == key)
                return;

            // The new icon is assigned before the old one is disposed, so the NotifyIcon never
            // holds a disposed icon.
            var icon = LoadIcon(state, light, size);
            _icon.Icon = icon;
            _current?.Dispose();
            _current = icon;
            _shown = key;
        }

        /// <summary>
        /// Which embedded file represents a rollup state on a taskbar of that brightness.
        /// Each state has one icon drawn for a dark taskbar and one for a light taskbar.
        /// </summary>
        internal static string ResourceName(RollupState state, bool lightTaskbar)
        {
            string tone = state switch
            {
                RollupState.Healthy   => "good",
                RollupState.Attention => "attention",
                RollupState.Failed    => "failed",
                RollupState.Paused    => "paused",
                _                     => "idle",
            };
            // For example, Attention on a light taskbar gives "Tray.tray-attention-light.ico". Any
            // unlisted state falls back to the idle image.
            return $"Tray.tray-{tone}-{(lightTaskbar ? "light" : "dark")}.ico";
        }

        /// <summary>
        /// The tray image at the size the shell asks for.
        /// </summary>
        internal static Icon LoadIcon(RollupState state, bool lightTaskbar, int size)
        {
            string resource = ResourceName(state, lightTaskbar);
            // A missing resource throws here. A renamed .ico that no longer matches ResourceName
            // therefore fails at the first UpdateVisual, which is already in the constructor.
            using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException($"tray icon {resource} is not embedded");
            // This constructor picks the image in the .ico file closest to the requested size.
            return new Icon(stream, size, size);
        }

        internal static bool TaskbarIsLight()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                var v = key?.GetValue("SystemUsesLightTheme");
                // A missing key, a missing value, a non-DWORD value or a read failure all count as
                // a dark taskbar.
                return v is int i && i != 0;
            }
            catch { return false; }
        }

        private void ShowWindow()
        {
            _window.Show();
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            _window.Topmost = true;   // yank it to the front, not just un-hide it
            _window.Topmost = false;
        }

        private void ToggleMaintenance() => _vm.RequestMaintenanceToggle();

        /// <summary>A tray balloon for an alert.</summary>
        public void ShowAlert(AlertInfo a)
        {
            var icon = a.Level switch
            {
                AlertLevel.Warning => ToolTipIcon.Warning,
                AlertLevel.Critical => ToolTipIcon.Error,
                _ => ToolTipIcon.Info
            };
            // The shell may apply its own display time instead of the 8 seconds asked for here.
            try { _icon.ShowBalloonTip(8_000, "Clinic Concierge: " + a.Title, a.Message, icon); }
            catch { /* balloons can be disabled by policy */ }
        }

        private static void OpenLogs()
        {
            try
            {
                // The folder is created first, so opening the logs before anything has been
                // written still opens Explorer on the folder.
                Directory.CreateDirectory(Logger.Directory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Logger.Directory,
                    UseShellExecute = true
                });
            }
            catch { /* no shell */ }
        }

        public void Dispose()
        {
            // Unsubscribing from the static event is what lets this instance be collected.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _vm.PropertyChanged -= OnVmChanged;
            // Hidden before disposal, so the icon leaves the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            _current?.Dispose();
        }
    }
}
