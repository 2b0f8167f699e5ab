/*
 * A round day toggle button whose whole look comes from private fields. Update rebuilds the
 * content, picks the fill and border from the selected, hover and dot flags, and resets the
 * accessible name. The constructor, the IsOn and HasDot setters and the mouse enter and leave
 * handlers all call Update, so any new visual state must also go through it. The shared circle
 * template and focus style are parsed once and kept in static fields, and NewRow gives the
 * wrapping panel the circles sit in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>A day toggle circle: 32 px, ink when on, surface when off, optional dot beneath the letter.</summary>
public sealed class DayCircle : Button
{
    public const double Diameter = 32;
    /// <summary>
    /// Used as the right and bottom margin of each circle, so circles in a WrapPanel are spaced 8
    /// pixels apart in both directions.
    /// </summary>
    public const double Gap = 8;

    private static ControlTemplate? _template;
    private static Style? _focusStyle;

    private readonly string _letter;
    private readonly string _name;
    private bool _selected;
    private bool _hasDot;
    private bool _hover;

    /// <summary>
    /// Parsed once on first use and reused by every instance. CornerRadius 16 is half of Diameter,
    /// which turns the 32-pixel border into a circle.
    /// </summary>
    private static ControlTemplate CircleTemplate() => _template ??= (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='16'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
        "</Border></ControlTemplate>");

    /// <summary>
    /// Builds the keyboard focus ring: an ellipse drawn 3 pixels outside the control. Sealing makes
    /// the style read-only, so the single cached instance can be shared by all circles.
    /// </summary>
    private static Style FocusStyle()
    {
        if (_focusStyle != null) return _focusStyle;
        var style = new Style();
        style.Setters.Add(new Setter(TemplateProperty, XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<Ellipse Margin='-3' Stroke='#A9ABFF' StrokeThickness='2' SnapsToDevicePixels='True'/>" +
            "</ControlTemplate>")));
        style.Seal();
        _focusStyle = style;
        return style;
    }

    public DayCircle(string letter, string name, bool selected = false, bool hasDot = false)
    {
        _letter = letter;
        _name = name;
        _selected = selected;
        _hasDot = hasDot;

        Width = Diameter;
        Height = Diameter;
        Padding = new Thickness(0);
        BorderThickness = new Thickness(1.5);
        Cursor = Cursors.Hand;
        Focusable = true;
        FocusVisualStyle = FocusStyle();
        HorizontalAlignment = HorizontalAlignment.Left;
        Margin = new Thickness(0, 0, Gap, Gap);
        Template = CircleTemplate();
        ToolTip = name;

        MouseEnter += (_, _) => { _hover = true; Update(); };
        MouseLeave += (_, _) => { _hover = false; Update(); };
        Update();
    }

    /// <summary>Selected: ink fill, white-ish letter. Off: surface fill, line border, muted letter.</summary>
    public bool IsOn
    {
        get => _selected;
        // The setter compares before assigning, so setting the same value skips the rebuild.
        set { if (_selected != value) { _selected = value; Update(); } }
    }

    /// <summary>A 4x4 lavender dot beneath the letter (the "skipped" mark).</summary>
    public bool HasDot
    {
        get => _hasDot;
        set { if (_hasDot != value) { _hasDot = value; Update(); } }
    }

    /// <summary>
    /// Creates a new letter block and an optional dot on each call instead of restyling existing
    /// elements. Hover changes only the border of an unselected circle (muted on hover, line
    /// otherwise). A selected circle gets a paper-colored border that matches its fill.
    /// </summary>
    private void Update()
    {
        var letterBrush = _selected ? IndigoTheme.OnPaperBrush : IndigoTheme.TextBrush;
        var letterBlock = new TextBlock { Text = _letter, Foreground = letterBrush, HorizontalAlignment = HorizontalAlignment.Center };
        IndigoTheme.ApplyUi(letterBlock, 12, FontWeights.Bold);

        var content = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(letterBlock);
        if (_hasDot)
        {
            var dot = new Ellipse
            {
                Width = 4,
                Height = 4,
                Fill = _selected ? IndigoTheme.OnPaperBrush : IndigoTheme.LavenderBrush,
                Margin = new Thickness(0, 1, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(dot);
        }
        Content = content;
        Background = _selected ? IndigoTheme.PaperBrush : IndigoTheme.SurfaceBrush;
        if (_selected) BorderBrush = IndigoTheme.PaperBrush;
        else BorderBrush = _hover ? IndigoTheme.MutedBrush : IndigoTheme.LineBrush;

        // Screen readers hear the name passed to the constructor, with ", selected" appended when
        // the circle is on, for example "Monday, selected".
        System.Windows.Automation.AutomationProperties.SetName(this, _name + (_selected ? ", selected" : ""));
    }

    /// <summary>A left-aligned horizontal wrap row hosting the circles.</summary>
    public static WrapPanel NewRow() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left
    };
}
