/*
 * Code-behind that only loads the panel's XAML markup in its constructor.
 */
using System.Windows.Controls;

namespace Screener.Client.Views.Controls;

public partial class TradeCalcPanel : UserControl
{
    public TradeCalcPanel()
    {
        InitializeComponent();
    }
}
