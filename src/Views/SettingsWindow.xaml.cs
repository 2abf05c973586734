/*
 * Code-behind for the settings dialog: keyboard shortcuts, save-and-close and cancel buttons, and
 * handlers that copy the password into the view model and keep the diagnostics box scrolled.
 */
using System.Windows;
using System.Windows.Input;
using Screener.Client.ViewModels;
using Syncfusion.Windows.Shared;
using System.Windows.Controls;

namespace Screener.Client.Views;

public partial class SettingsWindow : ChromelessWindow
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape and F1 both close the window without saving.
            case Key.Escape:
            case Key.F1:
                e.Handled = true;
                Close();
                break;
            case Key.S:
                // The comparison is an exact match, so Ctrl+Shift+S does nothing, and saving
                // leaves the window open.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    if (_vm.SaveChangesCommand.CanExecute(null))
                        _vm.SaveChangesCommand.Execute(null);
                }
                break;
        }
        base.OnPreviewKeyDown(e);
    }

    private void SaveAndClose_Click(object sender, RoutedEventArgs e)
    {
        // The window closes whether or not the save command could run.
        if (_vm.SaveChangesCommand.CanExecute(null))
            _vm.SaveChangesCommand.Execute(null);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password is not a dependency property and cannot be bound, so each change is
        // copied here.
        _vm.SqlPassword = ((PasswordBox)sender).Password;
    }

    private void ConnectionDiagnosticsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((TextBox)sender).ScrollToEnd();
    }
}
