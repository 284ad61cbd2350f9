/*
 * Confirmation dialog for an elevated launch: fitted to the work area, Cancel focused on load,
 * Confirm returns true.
 */
using System.Windows;

namespace AppDashboard.Views;

public partial class ElevatedLaunchWindow : Window
{
    public ElevatedLaunchWindow()
    {
        InitializeComponent();
        WindowSizing.ClampToWorkArea(this, 48);
        Loaded += (_, _) => CancelBtn.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
