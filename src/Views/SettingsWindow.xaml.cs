/*
 * Settings dialog whose code-behind covers what the view model does not: password boxes, nested
 * dialogs and the test email. On load it hooks the view model's close request and sets the
 * password hints from whether passwords are already stored. Adding or editing a routine opens a
 * modal editor, and its result is applied only when the editor returns true with a result.
 */
using System.Windows;
using AppDashboard.Services;
using AppDashboard.Services.Alerts;
using AppDashboard.ViewModels;

namespace AppDashboard.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Capping at 92% of the work area keeps a tall form on screen; a 1040-pixel work area
        // gives a MaxHeight of about 957.
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        if (DataContext is SettingsViewModel vm)
        {
            vm.RequestClose += result =>
            {
                if (result)
                {
                    // Passwords are read from the boxes only on confirm, so a cancelled dialog
                    // leaves the pending values untouched.
                    vm.PendingPortalPassword = PortalPassword.Password;
                    vm.PendingSmtpPassword = SmtpPassword.Password;
                }
                DialogResult = result;
            };

            PortalPwHint.Text = vm.PortalHasPassword
                ? "A password is set. Type a new one to change it, or leave blank to keep it."
                : "Set a password to protect the portal (required before it will start).";

            SmtpPwHint.Text = vm.SmtpHasPassword
                ? "A password is saved. Type a new one to change it, or leave blank to keep it."
                : "App-password or SMTP account password.";
        }

        RefreshAutoLogonStatus();
    }

    private void RefreshAutoLogonStatus() =>
        AutoLogonStatus.Text = AutoLogon.IsConfigured()
            ? $"Configured for {AutoLogon.ConfiguredUser() ?? "a user"}"
            : "Not configured";

    private void ConfigureAutoLogon_Click(object sender, RoutedEventArgs e)
    {
        new AutoLogonWindow { Owner = this }.ShowDialog();
        // Re-read after the modal dialog returns, since that dialog may have changed the
        // auto-logon setup.
        RefreshAutoLogonStatus();
    }

    private void AddRoutine_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        var editor = new RoutineEditorViewModel(new Models.Routine(), vm.AvailableServices, isNew: true);
        if (ShowRoutineEditor(editor) && editor.Result is not null)
            vm.Routines.Add(new RoutineRowViewModel(editor.Result));
    }

    private void EditRoutine_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // The row comes from the clicked element's Tag, and clicks without a row view model are
        // ignored.
        if ((sender as FrameworkElement)?.Tag is not RoutineRowViewModel row) return;
        var editor = new RoutineEditorViewModel(row.Model, vm.AvailableServices, isNew: false);
        if (ShowRoutineEditor(editor) && editor.Result is not null)
            row.Update(editor.Result);
    }

    private bool ShowRoutineEditor(RoutineEditorViewModel editor)
    {
        return new RoutineEditorWindow { DataContext = editor, Owner = this }.ShowDialog() == true;
    }

    private void SendTest_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // The snapshot is taken on the UI thread, using the password box text, before the
        // background send starts.
        var s = vm.SnapshotSmtp(SmtpPassword.Password);
        if (!Mailer.IsConfigured(s))
        {
            MessageBox.Show("Fill in the SMTP server, from address and recipient first.", "Clinic Concierge",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SendTestBtn.IsEnabled = false;
        SendTestBtn.Content = "Sending…";
        // The send runs on a pool thread so the dialog stays responsive, and the button and
        // message box updates go back through Dispatcher.Invoke.
        System.Threading.Tasks.Task.Run(() =>
        {
            bool ok = Mailer.Send(s, "[Clinic Concierge] Test alert",
                $"This is a test alert from Clinic Concierge on {Environment.MachineName}.");
            Dispatcher.Invoke(() =>
            {
                SendTestBtn.IsEnabled = true;
                SendTestBtn.Content = "Send test email";
                MessageBox.Show(ok ? "Test email sent." : "Could not send. Check the settings and the activity log.",
                    "Clinic Concierge", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        });
    }
}
