using System.Windows;
using System.Windows.Media.Animation;
using AppDashboard.Services.Printers;

namespace AppDashboard.Views
{
    /// <summary>
    /// Visual feedback for a printer repair.
    /// </summary>
    public partial class PrinterFixWindow : Window
    {
        public PrinterFixWindow()
        {
            InitializeComponent();
            // Keyboard focus is set after load so the user can dismiss the window without the
            // mouse.
            Loaded += (_, _) => CloseBtn.Focus();
        }

    }
}
