/*
 * License dialog: the terms link opens through the shell with launch errors ignored, and Agree
 * returns true. App.OnStartup uses that result to continue or exit.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace AppDashboard.Views;

public partial class EulaWindow : Window
{
    public EulaWindow()
    {
        InitializeComponent();
        TermsLink.NavigateUri = new Uri(Services.Eula.PolicyUrl);
    }

    private void Agree_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void TermsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
        e.Handled = true;
    }
}
