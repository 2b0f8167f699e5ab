/*
 * Builds titled groups for settings panes: an uppercase muted label, optionally followed by an
 * info popover button, sits above a card. Create combines Header with a VStack of rows spaced by
 * RowGap, wrapped in a ValdemexPanel card with 18 padding. Label and VStack can also be used on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>
/// Section label plus panel pairs used across every settings pane.
/// </summary>
public static class ValdemexSection
{
    public const double RowGap = 14;

    public static TextBlock Label(string text)
    {
        var tb = new TextBlock
        {
            Text              = text.ToUpperInvariant(),
            Foreground        = IndigoTheme.MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        IndigoTheme.ApplyUi(tb, 12, FontWeights.Bold);
        // The automation name keeps the original casing, so assistive tools read the text as
        // passed rather than the uppercased display.
        AutomationProperties.SetName(tb, text);
        return tb;
    }

    public static FrameworkElement Header(string text, string? info = null)
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 2),
        };
        header.Children.Add(Label(text));
        // The info button appears only for non-empty info text.
        if (!string.IsNullOrEmpty(info))
        {
            header.Children.Add(new InfoPopoverButton(text, info, 24)
            {
                Margin = new Thickness(2, 0, 0, 0),
            });
        }
        return header;
    }

    public static StackPanel Create(string header, string? info, params UIElement[] rows)
    {
        var panel = new StackPanel();
        var head = Header(header, info);
        // Replaces Header's 2-unit bottom margin with 8 to separate the title from the card.
        head.Margin = new Thickness(6, 0, 0, 8);
        panel.Children.Add(head);
        panel.Children.Add(ValdemexPanel.Create(VStack(RowGap, rows), 18));
        return panel;
    }

    public static StackPanel VStack(double gap, IEnumerable<UIElement> rows)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var row in rows)
        {
            // Adds the gap to the existing top margin of each FrameworkElement row after the
            // first, changing the caller's element. For example, gap 14 and a top margin of 4 give
            // 18.
            if (stack.Children.Count > 0 && row is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            stack.Children.Add(row);
        }
        return stack;
    }
}
