using System.Windows;
using AppDashboard.ViewModels;

namespace AppDashboard.Views;

public partial class AppEditorWindow : Window
{
    public AppEditorWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Caps height at 92% of the work area. The view model closes the dialog through RequestClose,
    /// which sets DialogResult.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        if (DataContext is AppEditorViewModel vm)
            vm.RequestClose += result => DialogResult = result;
    }
}
