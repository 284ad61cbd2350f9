using System.Windows;

namespace AppDashboard.Views;

public partial class MaintenanceConfirmWindow : Window
{
    public MaintenanceConfirmWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CancelBtn.Focus();   // safe default: focus Cancel, so Enter never turns maintenance on
    }

    /// <summary>
    /// Only this handler sets DialogResult to true, so closing by any other means reports the
    /// dialog as not confirmed.
    /// </summary>
    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
