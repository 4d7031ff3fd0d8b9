using System;
using Avalonia;
using Avalonia.Controls;

namespace TorleVan.Desktop.Controls;

/// <summary>
/// Lays a window's tabs out in a row, each <see cref="TabWidth"/> wide while they fit, and all narrower by the
/// same amount once they don't; <see cref="Reserve"/> is kept free after the last tab.
/// </summary>
public sealed class TabStripPanel : Panel
{
    public static readonly StyledProperty<double> TabWidthProperty =
        AvaloniaProperty.Register<TabStripPanel, double>(nameof(TabWidth), 240d);

    public static readonly StyledProperty<double> ReserveProperty =
        AvaloniaProperty.Register<TabStripPanel, double>(nameof(Reserve));

    static TabStripPanel() => AffectsMeasure<TabStripPanel>(TabWidthProperty, ReserveProperty);

    public double TabWidth
    {
        get => GetValue(TabWidthProperty);
        set => SetValue(TabWidthProperty, value);
    }

    public double Reserve
    {
        get => GetValue(ReserveProperty);
        set => SetValue(ReserveProperty, value);
    }

    private double WidthOfTab(double available) =>
        Children.Count == 0 || double.IsInfinity(available)
            ? TabWidth
            : Math.Clamp((available - Reserve) / Children.Count, 0, TabWidth);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = WidthOfTab(availableSize.Width);
        var height = 0d;
        foreach (var child in Children)
        {
            child.Measure(new Size(width, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(width * Children.Count + Reserve, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = WidthOfTab(finalSize.Width);
        var x = 0d;
        foreach (var child in Children)
        {
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        return finalSize;
    }
}
