using System.Windows;
using System.Windows.Interop;

namespace AppDashboard.Views;

public partial class TroubleshooterHubWindow : Window
{
    public TroubleshooterHubWindow()
    {
        InitializeComponent();
        // Must run before the handle exists, because the clamp hooks SourceInitialized rather than
        // acting immediately.
        WindowSizing.ClampToWorkArea(this);
        Loaded += (_, _) => CloseBtn.Focus();
    }
}

/// <summary>
/// Keeps a window on screen by capping <c>MaxHeight</c> at the work area of the screen it is on,
/// so a window sized to its content cannot grow past the bottom of the screen.
/// </summary>
internal static class WindowSizing
{
    public static void ClampToWorkArea(Window window, double margin = 48)
    {
        window.SourceInitialized += (_, _) =>
        {
            try
            {
                var scr = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
                // Screen sizes are in device pixels; dividing by the vertical DPI scale gives WPF
                // units, e.g. 1040 px at 1.25 gives 832, minus 48 margin gives 784.
                var scale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M22 ?? 1;
                if (scale <= 0) scale = 1;
                var limit = scr.WorkingArea.Height / scale - margin;
                // Limits of 200 or less are ignored, so a tiny screen never forces an unusably
                // short window.
                if (limit > 200) window.MaxHeight = limit;
            }
            catch
            {
                // non-fatal: the window simply keeps its measured height
            }
        };
    }
}
