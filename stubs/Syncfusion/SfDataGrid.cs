// Stand-in for Syncfusion.SfGrid.WPF (the package is not served here): a WPF DataGrid whose
// columns are named by MappingName and can be hidden.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>
/// Only added columns reach the inner DataGrid, so removing, replacing or clearing entries of
/// Columns leaves the shown grid unchanged in this stub, unlike Syncfusion's SfDataGrid, which
/// takes a removed column out of view.
/// </summary>
public class GridTextColumn : DataGridTextColumn
{
    private string _mappingName = "";
    private BindingBase? _displayBinding;

    /// <summary>The row property the column shows, unless DisplayBinding says otherwise.</summary>
    public string MappingName
    {
        get => _mappingName;
        set
        {
            _mappingName = value;
            SortMemberPath = value;
            Header ??= value;
            Binding = _displayBinding ?? new Binding(value);
        }
    }

    public BindingBase? DisplayBinding
    {
        get => _displayBinding;
        set { _displayBinding = value; Binding = value; }
    }

    public bool IsHidden
    {
        get => Visibility != Visibility.Visible;
        set => Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }
}

public sealed class Columns : ObservableCollection<GridTextColumn>
{
}

public class SfDataGrid : ContentControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfDataGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty RowHeightProperty =
        DependencyProperty.Register(nameof(RowHeight), typeof(double), typeof(SfDataGrid),
            new PropertyMetadata(double.NaN));

    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column,
    };

    public SfDataGrid()
    {
        Content = _grid;
        _grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsSource)) { Source = this });
        _grid.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(SelectedItem)) { Source = this, Mode = BindingMode.TwoWay });
        _grid.SetBinding(DataGrid.RowHeightProperty, new Binding(nameof(RowHeight)) { Source = this });
        Columns.CollectionChanged += (_, e) =>
        {
            foreach (GridTextColumn column in e.NewItems ?? Array.Empty<GridTextColumn>())
                _grid.Columns.Add(column);
        };
    }

    public Columns Columns { get; } = new();

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public double RowHeight
    {
        get => (double)GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }
}
