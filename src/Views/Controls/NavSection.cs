/*
 * Groups sidebar entries under a Title heading. The ContentProperty attribute sends child elements
 * written inside it in XAML straight into Items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Screener.Client.Views.Controls;

/// <summary>
/// サイドバーのセクションヘッダー付きナビゲーションアイテムブロック。
/// ItemsControl を継承し、既定スタイルは NavSection 型をキーとする。
/// </summary>
[ContentProperty(nameof(Items))]
public sealed class NavSection : ItemsControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(NavSection),
            new PropertyMetadata(string.Empty));

    /// <summary>セクション見出し（例: "MARKET"）</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    static NavSection()
    {
        // Without this override, WPF would apply ItemsControl's default style and template instead
        // of the NavSection one.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(NavSection),
            new FrameworkPropertyMetadata(typeof(NavSection)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
    }
}
