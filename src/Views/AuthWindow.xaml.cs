/*
 * Sign-in dialog that closes itself when its view model reports success, and moves keyboard focus
 * to the key input once loaded.
 */
using System.Windows;
using Screener.Client.ViewModels;
using Syncfusion.Windows.Shared;

namespace Screener.Client.Views;

public partial class AuthWindow : ChromelessWindow
{
    public AuthWindow(AuthViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.AuthSucceeded += Close;
        Loaded += (_, _) => Dispatcher.InvokeAsync(() => KeyInput?.Focus());
    }
}
