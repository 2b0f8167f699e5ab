using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;

namespace Valdemex.Controls;

/// <summary>
/// The shared “Screens” section embedded in Screen Reminder and Countdown:
/// a bordered group with one checkbox tile per physical display (plus “All
/// screens”). Non-focusable and mouse-only, like the countdown settings.
/// </summary>
public sealed class ScreenPickerSection : UserControl
{
    /// <summary>The one-line hint shown under the heading.</summary>
    public const string Hint = "Tick the screens to use. Screen 1 is the one with the taskbar.";

    // 22×22 paths in the lavender-card style: one tile per monitor under a
    // shared header card, an 'All screens' cluster at the end.
    private const string MonitorPath = "M5,2 H41 A3,3 0 0 1 44,5 V27 A3,3 0 0 1 41,30 H5 A3,3 0 0 1 2,27 V5 A3,3 0 0 1 5,2 Z M14,38 H32 M23,30 V38";
    private const string AllScreensPath = "M2,14 H36 V38 H2 Z M10,14 V6 H44 V30 H36";

    private readonly SettingsStore _store;
    private readonly ScreenPickerTarget _target;
    private readonly WrapPanel _tiles = new() { Orientation = Orientation.Horizontal };
    private IReadOnlyList<ScreenInfo> _screens = Array.Empty<ScreenInfo>();

    public ScreenPickerSection(SettingsStore store, ScreenPickerTarget target)
    {
        _store = store;
        _target = target;
        var host = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        host.Children.Add(_tiles);
        Content = host;

        // Handlers are attached on Loaded and detached on Unloaded so a removed section is not
        // kept alive by the static display event or the store; a reload re-subscribes and rebuilds
        // with fresh screens.
        Loaded += (_, _) =>
        {
            _store.PropertyChanged += OnStoreChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
            Rebuild();
        };
        Unloaded += (_, _) =>
        {
            _store.PropertyChanged -= OnStoreChanged;
            SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
        };
        // The constructor build sets visibility before first layout, so a single-display machine
        // never flashes the section.
        Rebuild();
    }

    private bool AllScreens
    {
        get => _target == ScreenPickerTarget.Countdown ? _store.CountdownAllScreens : _store.ReminderAllScreens;
        set
        {
            if (_target == ScreenPickerTarget.Countdown) _store.CountdownAllScreens = value;
            else _store.ReminderAllScreens = value;
        }
    }

    private List<string> SavedIds
    {
        get => _target == ScreenPickerTarget.Countdown ? _store.CountdownScreenIds : _store.ReminderScreenIds;
        set
        {
            if (_target == ScreenPickerTarget.Countdown) _store.CountdownScreenIds = value;
            else _store.ReminderScreenIds = value;
        }
    }

    // The window reloads its controls wholesale, which can land off the
    // dispatcher thread; hop back before touching the tiles.
    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess()) Rebuild();
        else Dispatcher.BeginInvoke(new Action(Rebuild));
    }
    /// <summary>
    /// The system display event arrives off the UI thread, so the rebuild is always queued on the
    /// dispatcher.
    /// </summary>
    private void OnDisplaysChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(Rebuild));

    private void Rebuild()
    {
        // Any failure to enumerate displays is treated as no displays, which hides the section
        // rather than throwing out of a display-change or store handler.
        try { _screens = ScreenService.All(); }
        catch { _screens = Array.Empty<ScreenInfo>(); }

        // With a single display the picker is pointless: hide the whole
        // section.
        Visibility = _screens.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        _tiles.Children.Clear();
        // The tiles are cleared before this early return so a drop to one display leaves no stale
        // tiles behind the collapsed section.
        if (_screens.Count <= 1) return;

        var all = AllScreens;
        var saved = SavedIds;
        foreach (var s in _screens)
        {
            // While All screens is on every tile shows ticked regardless of the saved ids, which
            // are kept empty in that state.
            var isOn = all || saved.Contains(s.Id, StringComparer.OrdinalIgnoreCase);
            // Each tile's callback captures its own screen id; clicking it rewrites the store and
            // rebuilds all tiles, so the tile objects are never reused.
            _tiles.Children.Add(Tile(MonitorPath, s.Number, $"Screen {s.Number}", isOn, v => SetScreen(s.Id, v)));
        }
        _tiles.Children.Add(Tile(AllScreensPath, null, "All screens", all, SetAll));
    }

    /// <summary>One tile: a line display with its number badge, the check
    /// that carries the state under it, then the caption.</summary>
    private FrameworkElement Tile(string iconPath, int? number, string caption, bool isOn, Action<bool> changed)
    {
        // Monitor outline, with the screen number inside on its own plate.
        // The stroke turns lavender when the tile is on.
        var stroke = isOn ? IndigoTheme.LavenderBrush : IndigoTheme.LineBrush;
        var glyph = new Grid { Width = 58, Height = 46 };
        glyph.Children.Add(new Path
        {
            Data = Geometry.Parse(iconPath), Stroke = stroke, StrokeThickness = 1.8,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.Uniform, Width = 46, Height = 44,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        if (number is { } n)
        {
            // Number on a transparent badge; the neutral text switches to
            // ink on the lavender badge when on.
            var numberText = new TextBlock
            {
                Text = n.ToString(), Foreground = isOn ? IndigoTheme.InkBrush : IndigoTheme.MutedBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            IndigoTheme.ApplyDisplay(numberText, 14, FontWeights.ExtraBold);
            glyph.Children.Add(new Border
            {
                MinWidth = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = isOn ? IndigoTheme.LavenderFillBrush : Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
                Child = numberText
            });
        }

        // The check carries the state; a click reports the new value.
        var check = new CheckBox
        {
            IsChecked = isOn,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 6),
            ToolTip = caption
        };
        // Falls back to the default checkbox look when the app resource is absent, e.g. with no
        // running Application.
        if (Application.Current?.TryFindResource("ValdemexCheck") is Style checkStyle)
            check.Style = checkStyle;
        AutomationProperties.SetName(check, caption);
        // Click fires only on user interaction, so rebuilding tiles with a preset IsChecked never
        // writes back to the store.
        check.Click += (_, _) => changed(check.IsChecked == true);

        var label = new TextBlock { Text = caption, Foreground = IndigoTheme.MutedBrush, HorizontalAlignment = HorizontalAlignment.Center };
        IndigoTheme.ApplyUi(label, 12, FontWeights.Medium);
        var cluster = new StackPanel { Margin = new Thickness(0, 0, 20, 0), MinWidth = 70 };
        cluster.Children.Add(glyph);
        cluster.Children.Add(check);
        cluster.Children.Add(label);
        return cluster;
    }

    private void SetScreen(string id, bool on)
    {
        var allIds = _screens.Select(s => s.Id).ToList();
        // An "All screens" state is expanded to every current id so unticking one screen leaves
        // the rest; saved ids for displays no longer present are dropped here, so a stale id never
        // counts toward the all-screens match.
        var current = AllScreens ? allIds.ToList()
                                 : SavedIds.Where(i => allIds.Contains(i, StringComparer.OrdinalIgnoreCase)).ToList();
        if (on)
        {
            if (!current.Contains(id, StringComparer.OrdinalIgnoreCase)) current.Add(id);
        }
        else current.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));

        // Ticking every screen, or the last one being cleared, is the same
        // as “All screens”.
        if (current.Count == 0 || new HashSet<string>(current, StringComparer.OrdinalIgnoreCase).SetEquals(allIds))
        {
            AllScreens = true;
            SavedIds = new List<string>();
        }
        else
        {
            AllScreens = false;
            SavedIds = current;
        }
        Rebuild();
    }

    private void SetAll(bool on)
    {
        if (on) { AllScreens = true; SavedIds = new List<string>(); }
        else
        {
            AllScreens = false;
            // Turning "All screens" off keeps only the first listed screen; with three screens the
            // saved list becomes just that one id, so the selection never goes empty.
            SavedIds = _screens.Select(s => s.Id).Take(1).ToList(); // never an empty selection
        }
        Rebuild();
    }
}
/// <summary>A settings row that carries its own pill switch on the right —
/// the on-off button alone, so the row looks the same in every settings
/// window. Bind <see cref="IsOn"/>; <see cref="Toggled"/> fires on a user
/// flip only (clicking the switch or the label).</summary>
public sealed class SettingsToggleRow : DockPanel
{
    /// <summary>Current state; the switch is bound to it two-way.</summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(SettingsToggleRow),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }

    /// <summary>The user flipped the row's switch. Callers run their settings
    /// applier here — code-set <see cref="IsOn"/> values never fire it.</summary>
    public event Action<bool>? Toggled;

    public SettingsToggleRow(string title, bool isOn = false, string? info = null)
    {
        // The right-docked switch is added before the label host so the last child, the label
        // host, takes the remaining width.
        LastChildFill = true;

        // Switch first so it docks to the right edge; the label fills the rest.
        var sw = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Focusable = true };
        if (Application.Current?.TryFindResource("ValdemexSwitch") is Style switchStyle)
            sw.Style = switchStyle;
        AutomationProperties.SetName(sw, title);
        sw.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsOn)) { Source = this, Mode = BindingMode.TwoWay });
        // Click, not the binding, raises Toggled, so values set from code through IsOn never fire
        // it.
        sw.Click += (_, _) => Toggled?.Invoke(sw.IsChecked == true);
        DockPanel.SetDock(sw, Dock.Right);
        Children.Add(sw);

        // Label (a click target that toggles) optionally followed by an info
        // hover-popover pinned right after it; the label soaks up the rest.
        var labelHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock
        {
            Text = title, Foreground = IndigoTheme.TextBrush,
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, TextWrapping = TextWrapping.Wrap
        };
        IndigoTheme.ApplyUi(label, 14, FontWeights.Medium);
        bool hasInfo = !string.IsNullOrEmpty(info);
        SizeChanged += (_, e) =>
        {
            // Reserve the whole right side: pill plus the row padding, and
            // the info mark when present — wrapping at the old width left the
            // second line hidden underneath them.
            double reserved = (sw.ActualWidth > 0 ? sw.ActualWidth : 42) + 14 + (hasInfo ? 28 + 4 : 0);
            double max = Math.Max(80.0, e.NewSize.Width - reserved);
            // The half-pixel tolerance avoids resetting MaxWidth on tiny size changes that would
            // retrigger layout.
            if (Math.Abs(label.MaxWidth - max) > 0.5) label.MaxWidth = max;
        };
        // A label click flips IsOn itself and raises Toggled, matching a click on the switch so
        // both count as user flips.
        label.MouseLeftButtonUp += (_, _) => { IsOn = !IsOn; Toggled?.Invoke(IsOn); };
        labelHost.Children.Add(label);
        if (hasInfo)
        {
            var infoButton = new InfoPopoverButton(title, info!, 28) { Margin = new Thickness(2, 0, 0, 0) };
            labelHost.Children.Add(infoButton);
        }
        Children.Add(labelHost);
        // Set last so the binding above already carries the initial value to the switch without
        // raising Toggled.
        IsOn = isOn;
    }
}
/// <summary>Shared pieces for the custom Sleep Timer windows: glyph-font
/// icons, brushes and flat widgets.</summary>
internal static class SleepUi
{
    /// <summary>Segoe Fluent Icons with MDL2 Assets as the fallback — both are
    /// default Windows 11 fonts, so nothing is bundled.</summary>
    public static readonly FontFamily GlyphFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public const string GlyphMoon = "\uE708";
    public const string GlyphBell = "\uE7ED";

    public static readonly Brush CardFill = IndigoTheme.SurfaceBrush;
    public static readonly Brush CardBorder = Brushes.Transparent;
    public static readonly Brush InputFill = IndigoTheme.LineBrush;
    public static readonly Brush InputBorder = IndigoTheme.LineBrush;
    public static readonly Brush NeutralSoft = IndigoTheme.SurfaceBrush;
    public static readonly Brush NeutralLine = IndigoTheme.LineBrush;
    public static readonly Brush Accent = IndigoTheme.LavenderBrush;
    public static readonly Brush OnAccent = IndigoTheme.InkBrush;
    public static readonly Brush AccentSoft = IndigoTheme.Brush(IndigoTheme.Lavender, 0.16);
    public static readonly Brush AccentLine = IndigoTheme.Brush(IndigoTheme.Lavender, 0.45);
    public static readonly Brush Hover = IndigoTheme.Brush(Color.FromRgb(0xFF, 0xFF, 0xFF), 0.07);
    public static readonly Brush Subtle = IndigoTheme.Brush(Color.FromRgb(0xFF, 0xFF, 0xFF), 0.05);
    public static readonly Brush Mint = IndigoTheme.MutedBrush;
    public static readonly Brush Muted = IndigoTheme.MutedBrush;
    public static readonly Brush Orange = IndigoTheme.Brush(Color.FromRgb(0xFF, 0x95, 0x00), 1.0);
    public static readonly Brush OrangeSoft = IndigoTheme.Brush(Color.FromRgb(0xFF, 0x95, 0x00), 0.14);
    public static readonly Brush OrangeLine = IndigoTheme.Brush(Color.FromRgb(0xFF, 0x95, 0x00), 0.55);
    public static readonly Brush Red = IndigoTheme.QuitBrush;
    public static readonly Brush TextBrush = IndigoTheme.TextBrush;

    // 16×16 monoline paths for the bespoke chrome.
    public const string ChevronData = "M1,2 L7,8 L13,2";
    public const string CheckData = "M1,6 L5,10 L13,2";
    public const string CrossData = "M1,1 L11,11 M11,1 L1,11";
    public const string PlusData = "M6,1 L6,11 M1,6 L11,6";
    public const string ArrowData = "M1,6 L13,6 M8,1 L13,6 L8,11";

    private static ControlTemplate? _flatTemplate;

    /// <summary>The flat button: plain template (kills the hot-tracked
    /// Aero face), with <see cref="Button.Tag"/> carrying the corner radius — a
    /// TemplateBinding can't take a bare CornerRadius (value converters only apply
    /// to markup-extension bindings), so the template reads Tag itself.</summary>
    private static ControlTemplate FlatTemplate() => _flatTemplate ??=
        (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' " +
            "BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='{TemplateBinding Tag}' " +
            "Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>" +
            "</Border></ControlTemplate>");

    public static Button FlatButton(object content, string accessibleName, Brush? fill = null,
        double corner = 0, Thickness? padding = null, Brush? borderBrush = null,
        double borderThickness = 0, bool hover = true)
    {
        var b = new Button
        {
            Content = content,
            Background = fill ?? Brushes.Transparent,
            BorderBrush = borderBrush ?? Brushes.Transparent,
            BorderThickness = new Thickness(borderThickness),
            Padding = padding ?? new Thickness(0),
            Cursor = Cursors.Hand, Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Tag = new CornerRadius(corner),
            Template = FlatTemplate()
        };
        AutomationProperties.SetName(b, accessibleName);
        // Hover tint is only wired for fully transparent solid backgrounds, so coloured buttons
        // keep their fill; the resting brush is captured to restore on leave.
        if (hover && b.Background is SolidColorBrush { Color.A: 0 })
        {
            var rest = b.Background;
            b.MouseEnter += (_, _) => b.Background = Hover;
            b.MouseLeave += (_, _) => b.Background = rest;
        }
        return b;
    }

    public static TextBlock Text(string text, double size, Brush fg, bool bold = false) => new()
    {
        Text = text, FontFamily = bold ? IndigoTheme.UiFamily : IndigoTheme.UiMedium, FontSize = size,
        Foreground = fg, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
    };

    public static Path Icon(string data, double size, Brush stroke, double thickness = 1.8) => new()
    {
        Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = thickness,
        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        Stretch = Stretch.Uniform, Width = size, Height = size,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    /// <summary>The glyph ink for a neutral/active badge: sage moon, lavender bell.</summary>
    public static Border GlyphBadge(string glyph, double size) =>
        new()
        {
            Width = 26, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph, FontFamily = GlyphFont, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = glyph == GlyphMoon ? IndigoTheme.SageBrush : IndigoTheme.LavenderBrush
            }
        };

    /// <summary>A feature card on the dark surface.</summary>
    public static Border Card(UIElement child, Thickness padding) => new()
    {
        CornerRadius = new CornerRadius(20), Background = CardFill, Padding = padding, Child = child
    };

    public static CheckBox Switch(string accessibleName, bool isChecked, Action<bool> onUser)
    {
        var sw = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true,
            IsChecked = isChecked,
            Cursor = Cursors.Hand
        };
        if (Application.Current?.TryFindResource("ValdemexSwitch") is Style swStyle)
            sw.Style = swStyle;
        AutomationProperties.SetName(sw, accessibleName);
        sw.Click += (_, _) => onUser(sw.IsChecked == true);
        return sw;
    }

    public static void MarginTop(FrameworkElement e, double top) =>
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);

    /// <summary>The shared 24-hour time picker, seeded from an “HH:mm” string,
    /// with its accessibility name.</summary>
    public static TimeOfDayPicker TimePicker(string hhmm, string accessibleName)
    {
        // The picker takes a date-time, so the minutes from the "HH:mm" string are added to
        // today's midnight; only the hour and minute are read back.
        var picker = new TimeOfDayPicker(DateTime.Today.AddMinutes(SleepEngine.ParseMinutes(hhmm)));
        AutomationProperties.SetName(picker, accessibleName);
        return picker;
    }

    /// <summary>The picker's chosen time back to the settings store's “HH:mm”.</summary>
    public static string PickerHhmm(TimeOfDayPicker picker) =>
        SleepEngine.FormatMinutes(picker.Value.Hour * 60 + picker.Value.Minute);
}
