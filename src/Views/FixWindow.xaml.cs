/*
 * Dialog fitted to the work area, with Close focused once loaded.
 */
using System.Windows;

namespace AppDashboard.Views;

public partial class FixWindow : Window
{
    public FixWindow()
    {
        InitializeComponent();
        WindowSizing.ClampToWorkArea(this, 48);
        Loaded += (_, _) => CloseBtn.Focus();
    }
}
