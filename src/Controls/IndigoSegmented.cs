/*
 * A row or column of button chips that together act as one single-choice control. AddOption
 * appends a chip and returns the strip for chaining. Each chip's Click stores its index, calls
 * Refresh and raises SelectionChanged. Refresh recolors every chip from the single _selected
 * index, so the chips hold no selection state of their own. Setting SelectedIndex from code
 * refreshes the chips but does not raise SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>A segmented strip of pill chips; the selected chip gets the paper surface and on-paper text.</summary>
public sealed class IndigoSegmented : Border
{
    private readonly bool _fill;
    private readonly bool _vertical;
    private readonly Panel _host;
    private readonly List<(Button chip, TextBlock label, bool highlight)> _chips = new();
    /// <summary>
    /// -1 means nothing is selected; no chip index matches it in Refresh.
    /// </summary>
    private int _selected = -1;

    public event Action<int>? SelectionChanged;

    public IndigoSegmented(bool fill = false, bool vertical = false)
    {
        _fill = fill;
        _vertical = vertical;
        // vertical takes priority over fill. A vertical strip stacks its chips, and a fill strip
        // puts them in one UniformGrid row of equal widths. Otherwise the chips wrap left to right
        // and the strip hugs the left edge.
        _host = vertical ? new StackPanel { Orientation = Orientation.Vertical }
            : fill ? new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 }
            : new WrapPanel { Orientation = Orientation.Horizontal };
        if (!fill && !vertical) HorizontalAlignment = HorizontalAlignment.Left;
        Child = _host;
    }

    public int SelectedIndex
    {
        get => _selected;
        set { _selected = value; Refresh(); }
    }

    public int Count => _chips.Count;

    public IndigoSegmented AddOption(string label, bool highlightsLabel = false)
    {
        // The index is captured before the add, so the click handler of the third chip always
        // reports 2.
        int index = _chips.Count;
        var block = new TextBlock { Text = label, TextTrimming = TextTrimming.None, VerticalAlignment = VerticalAlignment.Center };
        IndigoTheme.ApplyDisplay(block, 15, FontWeights.Bold);
        var chip = new Button
        {
            Content = block,
            MinWidth = 56,
            MinHeight = 40,
            Padding = new Thickness(14, 0, 14, 0),
            BorderThickness = new Thickness(2),
            Cursor = Cursors.Hand,
            Focusable = true,
            OverridesDefaultStyle = true,
            Template = ChipTemplate(),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = Application.Current?.TryFindResource("IndigoFocusVisual") as Style
        };
        System.Windows.Automation.AutomationProperties.SetName(chip, label);
        chip.Click += (_, _) => { _selected = index; Refresh(); SelectionChanged?.Invoke(index); };
        // Adds trailing 8-pixel gaps: below each chip when vertical, to the right when filling,
        // and both right and below when wrapping, so wrapped lines stay spaced.
        chip.Margin = _vertical ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 8, _fill ? 0 : 8);
        if (_vertical || _fill) chip.HorizontalAlignment = HorizontalAlignment.Stretch;
        _chips.Add((chip, block, highlightsLabel));
        _host.Children.Add(chip);
        Refresh();
        return this;
    }

    /// <summary>
    /// Drops every chip and resets the selection to -1. SelectionChanged subscribers stay attached,
    /// and the event is not raised.
    /// </summary>
    public void Clear()
    {
        _chips.Clear();
        _host.Children.Clear();
        _selected = -1;
    }

    private void Refresh()
    {
        for (int i = 0; i < _chips.Count; i++)
        {
            var (chip, label, highlight) = _chips[i];
            bool selected = i == _selected;
            chip.Background = selected ? IndigoTheme.PaperBrush : IndigoTheme.SurfaceBrush;
            chip.BorderBrush = selected ? IndigoTheme.PaperBrush : IndigoTheme.LineBrush;
            // Unselected chips added with highlightsLabel keep the normal surface fill but show
            // lavender text.
            label.Foreground = selected ? IndigoTheme.OnPaperBrush : highlight ? IndigoTheme.LavenderBrush : IndigoTheme.TextBrush;
            // Pressed is a background change, announced as state not name.
            System.Windows.Automation.AutomationProperties.SetItemStatus(chip, selected ? "selected" : "");
        }
    }

    private static ControlTemplate? _chipTemplate;
    /// <summary>
    /// Parsed once on first use and shared by the chips of every strip.
    /// </summary>
    private static ControlTemplate ChipTemplate() => _chipTemplate ??= (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='14' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
}
