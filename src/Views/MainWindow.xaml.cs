using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using AppDashboard.Services.Platform;
using AppDashboard.ViewModels;

namespace AppDashboard.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opt this window's message queue out of UIPI filtering so file drops made in Explorer reach us.
    /// Only meaningful once the HWND exists, hence OnSourceInitialized.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle is non-zero here; calling this from the constructor would pass a zero HWND.
        UipiDragDrop.AllowExplorerDrops(new WindowInteropHelper(this).Handle);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hide rather than close, unless the app is shutting down.
        if (!App.ShuttingDown)
        {
            // Cancelling keeps the window and its view model alive so it can be shown again; only
            // App.ShuttingDown lets the close go through.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Anything other than a file list shows the no-drop cursor, so text or other formats
        // cannot be dropped.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops reach the view model only when the payload is a string array of paths and the
        // DataContext is a MainViewModel; otherwise they are ignored.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
            DataContext is MainViewModel vm)
        {
            vm.AddFromPaths(paths);
        }
    }
}
