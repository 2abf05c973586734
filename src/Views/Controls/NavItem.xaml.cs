/*
 * A sidebar navigation entry whose visuals come from its XAML and bind to the dependency
 * properties declared here. Most properties only store a value with a default. Dot is the
 * exception: it takes a color string, and every change to it runs UpdateDotColor, which converts
 * the string into DotColor for the markup to bind to. The two defaults agree, since "#555555" and
 * RGB 0x55,0x55,0x55 are the same gray. This matters because the change callback does not run for
 * a default value that is never set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Screener.Client.Views.Controls;

public partial class NavItem : UserControl
{
    // ── Label ──────────────────────────────────────────────────────────────
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(NavItem),
            new PropertyMetadata(string.Empty));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    // ── Dot (hex 文字列 "#RRGGBB") ────────────────────────────────────────
    public static readonly DependencyProperty DotProperty =
        DependencyProperty.Register(nameof(Dot), typeof(string), typeof(NavItem),
            new PropertyMetadata("#555555", (d, _) => ((NavItem)d).UpdateDotColor()));

    public string Dot
    {
        get => (string)GetValue(DotProperty);
        set => SetValue(DotProperty, value);
    }

    // Dot の変換結果（XAML バインド用の Color）
    public static readonly DependencyProperty DotColorProperty =
        DependencyProperty.Register(nameof(DotColor), typeof(Color), typeof(NavItem),
            new PropertyMetadata(Color.FromRgb(0x55, 0x55, 0x55)));

    public Color DotColor
    {
        get => (Color)GetValue(DotColorProperty);
        // The CLR setter is private, so within this class only UpdateDotColor assigns it; callers
        // change Dot instead.
        private set => SetValue(DotColorProperty, value);
    }

    /// <summary>
    /// For example, "#FF8800" parses to alpha 255, red 255, green 0x88 and blue 0. A string
    /// ColorConverter cannot parse throws, and the empty catch keeps the last good DotColor.
    /// </summary>
    private void UpdateDotColor()
    {
        try { DotColor = (Color)ColorConverter.ConvertFromString(Dot); }
        catch { /* 不正な文字列は無視 */ }
    }

    // ── Count ──────────────────────────────────────────────────────────────
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(NavItem),
            new PropertyMetadata(0));

    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    // ── IsSelected ─────────────────────────────────────────────────────────
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(NavItem),
            new PropertyMetadata(false));

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    // ── LabelForeground ────────────────────────────────────────────────────
    public static readonly DependencyProperty LabelForegroundProperty =
        DependencyProperty.Register(nameof(LabelForeground), typeof(Brush), typeof(NavItem),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55))));

    /// <summary>
    /// The default brush comes from metadata, so it is one instance shared by every NavItem that
    /// does not set its own.
    /// </summary>
    public Brush LabelForeground
    {
        get => (Brush)GetValue(LabelForegroundProperty);
        set => SetValue(LabelForegroundProperty, value);
    }

    public NavItem()
    {
        InitializeComponent();
    }
}
