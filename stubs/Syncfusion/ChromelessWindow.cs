// Stand-in for Syncfusion.Shared.WPF's ChromelessWindow (the package is not served here): a plain
// WPF window.
using System.Windows;

namespace Syncfusion.Windows.Shared;

public class ChromelessWindow : Window
{
}
