/*
 * Places children in rows whose column count is how many MinimumCardWidth widths fit, capped by
 * MaximumColumns and the child count. Measure and arrange both call ColumnsFor, so they agree on
 * the grouping. Each row takes its tallest child's height, and a short final row spreads its
 * children across the full width.
 */
using System.Windows;
using System.Windows.Controls;

namespace GameMonitor.Views;

/// <summary>Lays out character controls in equal-width rows, using as many columns as the width allows up to a maximum.</summary>
public sealed class ResponsiveCharacterPanel : Panel
{
    public double MinimumCardWidth { get; set; } = 450;
    public int MaximumColumns { get; set; } = 4;

    private int ColumnsFor(double width)
    {
        var count = InternalChildren.Count;
        if (count == 0 || double.IsNaN(width) || double.IsInfinity(width) || width <= 0) return 1;
        // A MaximumColumns of 0 removes the cap beyond the child count.
        var maximum = MaximumColumns == 0 ? count : Math.Max(1, MaximumColumns);
        var minimum = Math.Max(1, MinimumCardWidth);
        // For example, a width of 1000 with a minimum of 450 gives floor(2.22) = 2 columns, even
        // when 5 children and a maximum of 4 would allow more.
        return Math.Clamp((int)Math.Min(count, Math.Floor(width / minimum)), 1, Math.Min(maximum, count));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under unbounded width, such as inside a horizontal scroller, one card width is assumed.
        var width = double.IsInfinity(availableSize.Width) ? Math.Max(1, MinimumCardWidth) : Math.Max(0, availableSize.Width);
        var columns = ColumnsFor(width);
        var total = InternalChildren.Count;
        double height = 0;
        for (var start = 0; start < total; start += columns)
        {
            var count = Math.Min(columns, total - start);
            // The width is divided by the row's own count, so with 5 children in 2 columns the
            // last child fills the whole row.
            var tileWidth = width / count;
            double rowHeight = 0;
            for (var column = 0; column < count; column++)
            {
                var child = InternalChildren[start + column];
                child.Measure(new Size(tileWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            height += rowHeight;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = Math.Max(0, finalSize.Width);
        var columns = ColumnsFor(width);
        var total = InternalChildren.Count;
        double y = 0;
        for (var start = 0; start < total; start += columns)
        {
            var count = Math.Min(columns, total - start);
            var tileWidth = width / count;
            double rowHeight = 0;
            // Reads the DesiredSize values from the last measure pass, so row heights match those
            // used in MeasureOverride.
            for (var column = 0; column < count; column++) rowHeight = Math.Max(rowHeight, InternalChildren[start + column].DesiredSize.Height);
            for (var column = 0; column < count; column++) InternalChildren[start + column].Arrange(new Rect(column * tileWidth, y, tileWidth, rowHeight));
            y += rowHeight;
        }
        return finalSize;
    }
}
