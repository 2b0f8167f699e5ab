using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Valdemex.Controls;
using Valdemex.Theme;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.Windows.Shapes.Path;

namespace Valdemex.Views.Settings;

/// <summary>
/// The small building blocks every settings tab shares: section headings, rounded
/// cards, a labelled row, scrollable page frame, and the tidy on/off switch.
/// Kept in one place so each tab looks identical.
/// </summary>
internal static class SettingsLayoutKit
{
    public static readonly Brush Muted = BrandTheme.Secondary;
    public static readonly Brush Mint = IndigoTheme.LavenderBrush;
    public static readonly Brush Green = BrandTheme.Ui.AccentBrush;
    public static readonly Brush Orange = IndigoTheme.SandBrush;
    public static readonly Brush Red = IndigoTheme.QuitBrush;

    /// <summary>Vertical gap between the Settings page cards (cards are laid out in a flat VStack).</summary>
    public const double SectionGap = 20;

    // Pencil (edit) icon as path data.
    public const string PencilPath = "M4,20 L4,16 L16,4 L20,8 L8,20 Z M13,7 L17,11";
    // A play disc — a circle with a triangle inside.
    public const string PlayPath = "M12,2.5 A9.5,9.5 0 1 0 12,21.5 A9.5,9.5 0 1 0 12,2.5 Z M10,8 L16,12 L10,16 Z";
    // Corner brackets with diagonals — the "expand" icon.
    public const string ExpandPath = "M4,10 V4 H10 M4,4 L10,10 M20,14 V20 H14 M20,20 L14,14";
    // Trash can icon.
    public const string TrashPath = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16";
    // Curved back arrow — the "undo" icon.
    public const string UndoPath = "M9,14 L4,9 L9,4 M4,9 H15 A5,5 0 0 1 15,19 H11";

    /// <summary>
    /// This returns null when there is no Application or the key is missing, so each caller keeps
    /// the default WPF style instead of failing.
    /// </summary>
    public static Style? StyleOrNull(string key) =>
        Application.Current?.TryFindResource(key) as Style;

    public static TextBlock LabelText(string text) => new()
    {
        Text = text,
        FontFamily = IndigoTheme.UiMedium,
        FontSize = 14,
        Foreground = IndigoTheme.TextBrush,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontFamily = IndigoTheme.UiMedium,
        FontSize = 12,
        Foreground = Muted,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>A section heading, optionally with a (i) info button on its right.</summary>
    public static FrameworkElement Headline(string text, string? info = null)
    {
        FrameworkElement element = ValdemexSection.Header(text, info);
        element.Margin = new Thickness(6, 0, 0, 8);
        return element;
    }

    /// <summary>A vertical stack whose children are separated by a gap.</summary>
    public static StackPanel VStack(double gap, params UIElement[] children)
    {
        StackPanel sp = new StackPanel { Orientation = Orientation.Vertical };
        AddRows(sp, gap, children);
        return sp;
    }

    /// <summary>Adds children with a top margin on every child but the first.</summary>
    public static void AddRows(StackPanel sp, double gap, IEnumerable<UIElement> children)
    {
        foreach (UIElement child in children)
        {
            if (sp.Children.Count > 0 && child is FrameworkElement fe)
            {
                // The gap is added on top of any existing top margin rather than replacing it. For
                // example, a child with Top 6 and a gap of 20 ends with Top 26. The first child of
                // an empty panel gets no gap, and non-FrameworkElement children are added without
                // one.
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            }
            sp.Children.Add(child);
        }
    }

    public static Border Card(UIElement content) => ValdemexPanel.Create(content, 18, ValdemexPanel.DefaultRadius, null);

    /// <summary>A heading above rows stacked inside one card.</summary>
    public static StackPanel Section(string header, params UIElement[] rows) => InfoSection(header, null, rows);

    /// <summary>A heading with an optional info button, above rows inside one card.</summary>
    public static StackPanel InfoSection(string header, string? info, params UIElement[] rows)
    {
        StackPanel sp = new StackPanel();
        sp.Children.Add(Headline(header, info));
        sp.Children.Add(Card(VStack(ValdemexSection.RowGap, rows)));
        return sp;
    }

    /// <summary>A horizontal [ label ... control ] row used inside cards.</summary>
    public static Grid Row(string label, UIElement control)
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock text = LabelText(label);
        text.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(text, 0);

        // Centering is set here so that controls taller or shorter than the label line up in the
        // row.
        if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;

        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// A titled slider over whole numbers: the value beside the title, the range's ends as
    /// captions below. The label reads the value back after each change, so any limit the store
    /// applies is what the user sees.
    /// </summary>
    public static StackPanel SliderSetting(string title, int min, int max, int largeChange, string minCaption,
        string maxCaption, Func<int> read, Action<int> write, Func<int, string> label)
    {
        StackPanel sp = new StackPanel();

        Grid titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(LabelText(title));
        TextBlock value = LabelText(label(read()));
        value.Foreground = IndigoTheme.MutedBrush;
        Grid.SetColumn(value, 1);
        titleRow.Children.Add(value);
        sp.Children.Add(titleRow);

        Slider slider = new Slider
        {
            Minimum = min, Maximum = max, SmallChange = 1, LargeChange = largeChange,
            TickFrequency = 1, IsSnapToTickEnabled = true,
            Value = read(),
            Margin = new Thickness(0, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetName(slider, title);
        slider.ValueChanged += (_, e) =>
        {
            // Because snapping is on, the value is already whole; rounding only guards the int
            // conversion.
            write((int)Math.Round(e.NewValue));
            value.Text = label(read());
        };
        sp.Children.Add(slider);

        Grid rangeRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        rangeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rangeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rangeRow.Children.Add(Caption(minCaption));
        TextBlock maxLabel = Caption(maxCaption);
        Grid.SetColumn(maxLabel, 1);
        rangeRow.Children.Add(maxLabel);
        sp.Children.Add(rangeRow);

        return sp;
    }

    /// <summary>Wraps page content in a padded, vertically scrollable <see cref="ScrollViewer"/>.</summary>
    public static ScrollViewer ScrollPage(UIElement content, double maxWidth = double.PositiveInfinity)
    {
        Border page = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(28, 10, 28, 28)
        };
        page.Child = content;

        // Horizontal scrolling is disabled so content is measured to the viewport width and wraps
        // instead of growing sideways.
        return new ScrollViewer
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = page
        };
    }

    public static IndigoButton Pill(string text, Action onClick, IndigoButtonKind kind = IndigoButtonKind.Primary)
    {
        IndigoButton btn = new IndigoButton
        {
            Content = text,
            Kind = kind,
            Compact = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    public static CheckBox Switch(Action<bool> changed)
    {
        CheckBox toggle = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true
        };
        Style? style = StyleOrNull("ValdemexSwitch");
        if (style != null) toggle.Style = style;
        // Click, not Checked/Unchecked, is used so that setting IsChecked in code never reports a
        // change; only user toggles call the callback. An indeterminate state is reported as
        // false.
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>A crisp vector icon drawn from <see cref="Path"/> data in the given brush.</summary>
    public static Path Icon(string data, double size, Brush stroke, Brush? fill = null, double thickness = 1.6)
    {
        return new Path
        {
            Data = Geometry.Parse(data),
            Stroke = stroke,
            Fill = fill,
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>A small icon followed by a text label.</summary>
    public static StackPanel IconLabel(string iconData, string text, Brush iconBrush,
        double iconSize = 14, double gap = 8)
    {
        StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Path icon = Icon(iconData, iconSize, iconBrush, fill: null, thickness: 1.8);
        icon.Margin = new Thickness(0, 0, gap, 0);
        sp.Children.Add(icon);
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    public static Button IconButton(string pathData, string tooltip, Action onClick,
        double iconSize = 15, Brush? fill = null)
    {
        Button btn = new Button
        {
            Content = Icon(pathData, iconSize, Mint, fill, 1.6),
            ToolTip = tooltip,
            VerticalAlignment = VerticalAlignment.Center
        };
        Style? style = StyleOrNull("ValdemexIconButton");
        if (style != null) btn.Style = style;
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>A text field with a placeholder shown while it is empty.</summary>
    public static Grid PlaceholderBox(string placeholder, out TextBox box)
    {
        TextBox tb = new TextBox();
        Style? boxStyle = StyleOrNull("IndigoInputOnSurface");
        if (boxStyle != null) tb.Style = boxStyle;

        TextBlock ph = new TextBlock
        {
            Text = placeholder,
            FontFamily = IndigoTheme.UiMedium,
            FontSize = 14,
            Foreground = IndigoTheme.MutedBrush,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(13, 0, 0, 0)
        };
        // The placeholder shows only when the text is empty. Its visibility is updated only on
        // TextChanged, so text set before this handler existed would leave it showing.
        tb.TextChanged += (_, _) => ph.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        Grid grid = new Grid();
        grid.Children.Add(tb);
        grid.Children.Add(ph);

        box = tb;
        return grid;
    }

    /// <summary>Applies the shared on-surface text-box style and returns the box.</summary>
    public static T OnSurface<T>(T box) where T : TextBox
    {
        Style? style = StyleOrNull("IndigoInputOnSurface");
        if (style != null) box.Style = style;
        return box;
    }
}
