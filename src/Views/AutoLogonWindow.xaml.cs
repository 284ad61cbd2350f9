/*
 * Dialog for setting up or removing Windows automatic logon through the AutoLogon service. On load
 * it caps its height, shows an elevation banner when the process is not elevated, displays the
 * current status and pre-fills the configured user. Enable validates the username and password
 * before calling AutoLogon.Enable; Disable calls AutoLogon.Disable. Both send the result through
 * HandleResult, which refreshes the status only on success.
 */
using System.Windows;
using AppDashboard.Services;

namespace AppDashboard.Views;

public partial class AutoLogonWindow : Window
{
    public AutoLogonWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        // The banner is visible exactly when the process is not elevated.
        ElevationBanner.Visibility = AutoLogon.IsElevated() ? Visibility.Collapsed : Visibility.Visible;
        RefreshStatus();

        string? configuredUser = AutoLogon.ConfiguredUser();
        if (!string.IsNullOrEmpty(configuredUser))
            UserBox.Text = configuredUser;
    }

    private void RefreshStatus()
    {
        StatusText.Text = AutoLogon.IsConfigured()
            ? "Configured for " + (AutoLogon.ConfiguredUser() ?? "a user")
            : "Not configured";
    }

    private void Enable_Click(object sender, RoutedEventArgs e)
    {
        // A null Text is treated as empty. The domain is not validated and may be passed as an
        // empty string.
        string user = UserBox.Text?.Trim() ?? "";
        string domain = DomainBox.Text?.Trim() ?? "";
        string password = PwBox.Password;

        if (string.IsNullOrWhiteSpace(user))
        {
            MessageBox.Show("Enter the account username.", "Auto-logon", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            MessageBox.Show("Enter the account password.", "Auto-logon", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        AutoLogonResult result = AutoLogon.Enable(user, domain, password);
        // The password box is cleared after the call whatever the result.
        PwBox.Clear();
        HandleResult(result, "Auto-logon enabled.");
    }

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        HandleResult(AutoLogon.Disable(), "Auto-logon disabled.");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only Ok refreshes the status line. NeedsElevation and every other result leave it showing
    /// the previous state.
    /// </summary>
    private void HandleResult(AutoLogonResult result, string okMessage)
    {
        switch (result)
        {
            case AutoLogonResult.Ok:
                MessageBox.Show(okMessage, "Auto-logon", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshStatus();
                return;
            case AutoLogonResult.NeedsElevation:
                MessageBox.Show("Run Clinic Concierge as administrator to change auto-logon.", "Auto-logon", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            default:
                MessageBox.Show("Could not update auto-logon settings.", "Auto-logon", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
        }
    }
}
