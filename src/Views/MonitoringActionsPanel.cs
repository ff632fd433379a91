/*
 * Lays out visible children in right-aligned rows that wrap by width, with Gap between children
 * and between rows, and each child gets its row's tallest height; measure and arrange both run
 * LayoutRows, so rows break at the same children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace GameMonitor.Views;

// Стабильная сетка кнопок нижнего ряда: ряды собираются по ширине, пустые ячейки исчезают.
public sealed class MonitoringActionsPanel : Panel
{
    private const double Gap = 8;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unbounded height makes DesiredSize the natural size used for row breaking.
        foreach (UIElement child in InternalChildren) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return LayoutRows(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        LayoutRows(finalSize.Width, true);
        return finalSize;
    }

    private Size LayoutRows(double width, bool arrange)
    {
        int rowStart = 0;
        double rowWidth = 0, rowHeight = 0, usedWidth = 0, usedHeight = 0;
        void FinishRow(int end)
        {
            if (rowWidth == 0) return;
            if (usedHeight > 0) usedHeight += Gap;
            if (arrange)
            {
                // With width 200 and children of 90 and 90 (188 with the gap), the row starts at x
                // 12 and the second child at 110.
                double x = Math.Max(0, width - rowWidth);
                for (int index = rowStart; index < end; index++)
                {
                    UIElement child = InternalChildren[index];
                    if (child.Visibility == Visibility.Collapsed) continue;
                    Size s = child.DesiredSize;
                    child.Arrange(new Rect(x, usedHeight, s.Width, rowHeight));
                    x += s.Width + Gap;
                }
            }
            usedWidth = Math.Max(usedWidth, rowWidth);
            usedHeight += rowHeight;
            rowStart = end;
            rowWidth = 0;
            rowHeight = 0;
        }
        for (int index = 0; index < InternalChildren.Count; index++)
        {
            UIElement child = InternalChildren[index];
            if (child.Visibility == Visibility.Collapsed) continue;
            Size desired = child.DesiredSize;
            // The first child of a row is never moved on, so an over-wide child sits alone at x 0
            // and the result may exceed the available width.
            if (rowWidth > 0 && rowWidth + Gap + desired.Width > width) FinishRow(index);
            rowWidth += (rowWidth > 0 ? Gap : 0) + desired.Width;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        FinishRow(InternalChildren.Count);
        return new Size(usedWidth, usedHeight);
    }
}
