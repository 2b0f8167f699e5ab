/*
 * Builds one clickable row for a countdown layout: a two-column grid whose wide first column holds
 * the layout's name and whose auto-sized second column holds a check-mark icon only when the row
 * is built selected. Fills, strokes and corners are set on the base tile, and a click runs the
 * supplied action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Valdemex.Controls;
using Valdemex.Models;
using Valdemex.Theme;

namespace Valdemex.Views.Settings;

/// <summary>
/// One countdown layout in the Appearance list: its name, with a check mark while it is the
/// chosen one. It draws like the colour theme rows below it.
/// </summary>
internal sealed class LayoutPickerButton : ChipTile
{
    public LayoutPickerButton(CountdownLayout layout, bool isSelected, Action onClick)
    {
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(12, 10, 12, 10);
        HoverFill = IndigoTheme.Brush(IndigoTheme.Line, 0.5);
        SelectedFill = IndigoTheme.LineBrush;
        RestStroke = IndigoTheme.LineBrush;
        SelectedStroke = IndigoTheme.LavenderBrush;
        // The automation name is the same text as the visible label, taken from layout.ToString().
        SetAutomation(layout.ToString());
        Clicked += onClick;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column takes all remaining width, which pushes the auto column and its check
        // mark to the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock { Text = layout.ToString(), Foreground = IndigoTheme.TextBrush, VerticalAlignment = VerticalAlignment.Center };
        IndigoTheme.ApplyUi(name, 14, FontWeights.SemiBold);
        grid.Children.Add(name);

        // The check mark is added only here, from the constructor argument.
        if (isSelected)
        {
            var check = SettingsLayoutKit.Icon("M1,6 L5,10 L13,1", 14, IndigoTheme.LavenderBrush, null, 2);
            check.Margin = new Thickness(8, 0, 2, 0);
            Grid.SetColumn(check, 1);
            grid.Children.Add(check);
        }

        Child = grid;
        IsSelected = isSelected;
    }
}
