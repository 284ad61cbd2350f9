/*
 * Lays out visible children in rows of equal-width cells. The column count comes from the
 * available width, and the leftover space is shared so each row fills the width. Measure and
 * arrange use the same ColumnsFor and ItemWidthFor, so both passes agree on the grid. Collapsed
 * children take no cell.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AppDashboard.Views;

/// <summary>
/// Wrapping grid of equal-width cards: as many columns as fit at
/// <see cref="MinItemWidth"/>, stretched to fill the row, with a fixed gap.
/// </summary>
internal sealed class CardGrid : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(
        nameof(MinItemWidth), typeof(double), typeof(CardGrid),
        new FrameworkPropertyMetadata(252d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(CardGrid),
        new FrameworkPropertyMetadata(11d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public CardGrid()
    {
        UseLayoutRounding = true;
    }

    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// n columns fit when n·min + (n−1)·gap ≤ width, which gives floor((width+gap)/(min+gap)). For
    /// width 800, min 252 and gap 11: 811/263 ≈ 3.08, so 3 columns. An unusable width (zero,
    /// negative, NaN or infinite) or a non-positive minimum gives 1.
    /// </summary>
    internal int ColumnsFor(double width)
    {
        double minWidth = MinItemWidth;
        if (minWidth <= 0 || !IsUsable(width))
            return 1;
        return Math.Max(1, (int)Math.Floor((width + Gap) / (minWidth + Gap)));
    }

    /// <summary>
    /// The gaps are subtracted and the rest is split evenly. With width 800, 3 columns and gap 11:
    /// (800−22)/3 ≈ 259.33. An unusable width falls back to MinItemWidth.
    /// </summary>
    internal double ItemWidthFor(double width, int columns)
    {
        if (!IsUsable(width))
            return MinItemWidth;
        return Math.Max(0, (width - Gap * (columns - 1)) / columns);
    }

    private static bool IsUsable(double width)
        => width > 0 && !double.IsNaN(width) && !double.IsInfinity(width);

    /// <summary>
    /// Children are measured with unbounded height. Each full row adds its tallest child plus a
    /// gap, and the final trailing gap is removed. A row of 3 heights 100, 120 and 90 followed by
    /// one child of 80 gives 120+11+80 = 211.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        int columns = ColumnsFor(availableSize.Width);
        double itemWidth = ItemWidthFor(availableSize.Width, columns);
        var itemSize = new Size(itemWidth, double.PositiveInfinity);

        double height = 0;
        double rowHeight = 0;
        int inRow = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Measure(new Size(0, 0));
                continue;
            }

            child.Measure(itemSize);
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++inRow >= columns)
            {
                height += rowHeight + Gap;
                rowHeight = 0;
                inRow = 0;
            }
        }
        if (inRow > 0)
            height += rowHeight + Gap;

        // For a usable width this equals the available width exactly; an infinite width yields a
        // single MinItemWidth-wide column.
        return new Size(columns * itemWidth + Gap * (columns - 1), Math.Max(0, height - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = ColumnsFor(finalSize.Width);
        double itemWidth = ItemWidthFor(finalSize.Width, columns);
        var row = new List<UIElement>(columns);
        double y = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            row.Add(child);
            if (row.Count == columns)
                y = ArrangeRow(row, y, itemWidth);
        }
        if (row.Count > 0)
            y = ArrangeRow(row, y, itemWidth);

        return new Size(finalSize.Width, Math.Max(0, y - Gap));
    }

    /// <summary>
    /// Every cell in a row gets the row's tallest height, so the cards line up. The list is cleared
    /// for reuse, and the next row's top is returned.
    /// </summary>
    private double ArrangeRow(List<UIElement> row, double y, double itemWidth)
    {
        double rowHeight = 0;
        foreach (UIElement child in row)
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);

        double x = 0;
        foreach (UIElement child in row)
        {
            child.Arrange(new Rect(x, y, itemWidth, rowHeight));
            x += itemWidth + Gap;
        }

        row.Clear();
        return y + rowHeight + Gap;
    }
}
