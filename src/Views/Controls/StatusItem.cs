/*
 * A lookless control with no code of its own beyond three dependency properties. Its template
 * comes from the style keyed on its type, and that template binds Label, Value and
 * ValueForeground. Value is typed object, so a bound number or text can be passed in unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Screener.Client.Views.Controls;

/// <summary>
/// ステータスバーに並ぶラベル＋値の単位。値は文字列／数値／データバインディング
/// いずれも受け付ける（object 型）。
/// </summary>
public sealed class StatusItem : Control
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(StatusItem),
            new PropertyMetadata(string.Empty));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(object), typeof(StatusItem),
            new PropertyMetadata(null));

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// The default gray brush comes from metadata and is one instance shared by every StatusItem
    /// that does not set its own.
    /// </summary>
    public static readonly DependencyProperty ValueForegroundProperty =
        DependencyProperty.Register(nameof(ValueForeground), typeof(Brush), typeof(StatusItem),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88))));

    public Brush ValueForeground
    {
        get => (Brush)GetValue(ValueForegroundProperty);
        set => SetValue(ValueForegroundProperty, value);
    }

    /// <summary>
    /// Makes WPF look up the style keyed by typeof(StatusItem) rather than Control's.
    /// </summary>
    static StatusItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(StatusItem),
            new FrameworkPropertyMetadata(typeof(StatusItem)));
    }
}
