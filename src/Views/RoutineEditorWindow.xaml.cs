/*
 * Routine editor dialog that, once loaded, caps its height to the work area and closes with the
 * result its view model's close request carries.
 */
using System.Windows;
using AppDashboard.ViewModels;

namespace AppDashboard.Views;

public partial class RoutineEditorWindow : Window
{
    public RoutineEditorWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        if (DataContext is RoutineEditorViewModel vm)
            vm.RequestClose += result => DialogResult = result;
    }
}
