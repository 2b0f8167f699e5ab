/*
 * Builds a vertically scrolling column from the given sections. The column gets fixed outer
 * padding, and each section after the first sits 20 units below the previous one. Horizontal
 * scrolling is disabled, so the content is sized to the viewport width.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valdemex.Controls;

/// <summary>Scrollable form column, sections stacked at 20px.</summary>
public static class ValdemexForm
{
    public static ScrollViewer Create(params UIElement[] sections)
    {
        var column = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(28, 10, 28, 28) };
        foreach (var section in sections)
        {
            // Only FrameworkElement sections get the gap, and it is added on top of their existing
            // top margin, changing the caller's element. Passing the same element twice would
            // stack the gap twice. The first section and plain UIElements are left unchanged.
            if (column.Children.Count > 0 && section is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + 20, fe.Margin.Right, fe.Margin.Bottom);
            column.Children.Add(section);
        }
        return new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = column,
        };
    }
}
