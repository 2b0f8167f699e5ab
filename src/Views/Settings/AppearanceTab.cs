/*
 * Builds the appearance settings tab, with layout picker buttons and color theme rows in a
 * scrolling left column, and a live countdown preview, a full-screen preview chip and a reset
 * button on the right. Layout, theme and reset clicks only write to the settings store. The
 * store's PropertyChanged then drives Refresh, which rebuilds the buttons and rows and syncs the
 * preview. The tab subscribes to the store on Loaded and unsubscribes on Unloaded, so the
 * subscription exists only while the tab is in the visual tree.
 */
namespace Valdemex.Views.Settings;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Controls;
using Valdemex.Countdown;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

/// <summary>
/// Selectable tile for one color theme: a round swatch, the theme name, and a check mark when
/// selected. Selection is fixed at construction, because Refresh rebuilds every row instead of
/// toggling it.
/// </summary>
internal sealed class ThemeRow : ChipTile
{
    public ThemeRow(ColorThemeID theme, bool isSelected, Action onClick)
    {
        this.CornerRadius = new CornerRadius(12);
        this.Padding = new Thickness(6, 4, 6, 4);
        this.HoverFill = IndigoTheme.Brush(IndigoTheme.Line, 0.5);
        this.SelectedFill = IndigoTheme.LineBrush;
        this.RestStroke = Brushes.Transparent;
        this.SelectedStroke = IndigoTheme.LavenderBrush;
        this.SetAutomation(theme.DisplayName());
        // The click only runs the callback; the row never changes its own IsSelected.
        this.Clicked += onClick;

        // Auto, star, auto: the name takes the remaining width, which keeps the check mark pinned
        // to the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var swatch = ThemeRow.Swatch(theme);
        swatch.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(swatch, 0);
        grid.Children.Add(swatch);

        var name = new TextBlock { Text = theme.DisplayName(), Foreground = IndigoTheme.TextBrush, VerticalAlignment = VerticalAlignment.Center };
        IndigoTheme.ApplyUi(name, 14, FontWeights.Medium);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // When the row is not selected, no check mark is added and the Auto column 2 collapses to
        // zero width.
        if (isSelected)
        {
            var check = new Path
            {
                Data = Geometry.Parse("M1,6 L5,10 L13,1"),
                Stroke = IndigoTheme.LavenderBrush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 2, 0),
            };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }

        this.Child = grid;
        // Apply runs last, after every brush, the child and IsSelected have been assigned.
        this.IsSelected = isSelected;
        this.Apply();
    }

    /// <summary>
    /// 22x22 swatch. The Colors theme is drawn as a pie with one wedge per single hue, and any
    /// other theme as a circle filled with its primary gradient.
    /// </summary>
    private static FrameworkElement Swatch(ColorThemeID theme)
    {
        var host = new Grid { Width = 22, Height = 22 };

        if (theme == ColorThemeID.Colors)
        {
            // Conic pie: one wedge per rainbow hue.
            var pie = new Canvas { Width = 22, Height = 22 };
            var hues = ColorThemeIDExtensions.Singles;
            // With 6 hues, step is 60; wedge i spans -90+60i to -90+60(i+1) degrees, so the first
            // wedge starts at 12 o'clock and the wedges proceed clockwise.
            var step = 360.0 / hues.Length;
            for (var i = 0; i < hues.Length; i++)
            {
                pie.Children.Add(new Path
                {
                    Data = ThemeRow.Wedge(11, 11, 11,
                        a0Deg: -90 + step * i, a1Deg: -90 + step * (i + 1)),
                    Fill = hues[i].Palette().AccentBrush,
                });
            }
            host.Children.Add(pie);
        }
        else
        {
            // The theme's primary gradient.
            host.Children.Add(new Ellipse { Fill = theme.Palette().PrimaryGradient });
        }

        // The faint ring is added after the fill so it draws on top. It ignores hit testing so
        // clicks fall through to the tile.
        host.Children.Add(new Ellipse
        {
            Stroke = IndigoTheme.Brush(IndigoTheme.Text, 0.25),
            StrokeThickness = 1,
            IsHitTestVisible = false,
        });
        return host;
    }

    // Conic-pie wedge: center, start rim, then an arc to the end rim. a0/a1 in degrees.
    private static Geometry Wedge(double cx, double cy, double r, double a0Deg, double a1Deg)
    {
        // Maps an angle in degrees to a point on the circle. Because WPF's y axis points down, -90
        // is the top and increasing angles move clockwise.
        Point Pt(double deg)
        {
            var v = deg * Math.PI / 180;
            return new Point(cx + r * Math.Cos(v), cy + r * Math.Sin(v));
        }

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(cx, cy), isFilled: true, isClosed: true);
            ctx.LineTo(Pt(a0Deg), isStroked: true, isSmoothJoin: false);
            // A clockwise arc with radius r matches the increasing angles from Pt; isClosed on the
            // figure draws the line back to the center.
            ctx.ArcTo(Pt(a1Deg), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry immutable, so WPF skips change tracking for it.
        g.Freeze();
        return g;
    }
}

public sealed class AppearanceTab : UserControl
{
    /// <summary>
    /// Shown as extra info under the "Color theme" headline only when the Leader layout is active.
    /// </summary>
    private const string LeaderColorsInfo = "\"Colors\" switches to a different color theme every second of the countdown.";

    private readonly SettingsStore _store;
    /// <summary>
    /// _layoutButtons and _colorHost are containers whose children Refresh clears and rebuilds on
    /// each call.
    /// </summary>
    private readonly StackPanel _layoutButtons = new();
    private readonly StackPanel _colorHost = new();
    private readonly AnimatedCountdownPreview _preview = new() { IsHitTestVisible = false };
    private readonly Grid _previewHost = new();

    public AppearanceTab(SettingsStore store)
    {
        _store = store;

        var left = new StackPanel { Margin = new Thickness(0, 0, 18, 16) };
        left.Children.Add(SettingsLayoutKit.Headline("Theme & color scheme"));
        left.Children.Add(_layoutButtons);
        _colorHost.Margin = new Thickness(0, 22, 0, 0);
        left.Children.Add(_colorHost);
        var leftScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = left,
        };

        _previewHost.Children.Add(_preview);
        _previewHost.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderBrush = IndigoTheme.SurfaceBrush,
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
        });
        _previewHost.Children.Add(PreviewButton());
        // Keeps the preview at a 1440:900 ratio and clips it to the 20-radius rounded border. For
        // example, a width of 720 gives a height of 450.
        _previewHost.SizeChanged += (_, e) =>
        {
            var width = e.NewSize.Width;
            // Width is zero before the first layout pass, and there is nothing to size yet.
            if (width <= 0) return;
            var height = width * 900 / 1440;
            // Height is assigned only when it is unset (NaN) or off by more than half a pixel, so
            // rounding does not keep retriggering layout.
            if (Math.Abs(_previewHost.Height - height) > 0.5 || double.IsNaN(_previewHost.Height))
            {
                _previewHost.Height = height;
            }
            _previewHost.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 20, 20);
        };

        var reset = new IndigoButton
        {
            Content = SettingsLayoutKit.IconLabel(
                SettingsLayoutKit.UndoPath, "Reset background", IndigoTheme.TextBrush, 14, 8),
            Kind = IndigoButtonKind.Secondary,
            Compact = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Resetting goes through the store; the UI update arrives later through OnStoreChanged.
        reset.Click += (_, _) => _store.ResetAppearance();

        var rightHost = new StackPanel();
        rightHost.Children.Add(_previewHost);
        rightHost.Children.Add(reset);

        var grid = new Grid { Margin = new Thickness(20) };
        // The left and right columns share the width 2:3 with a fixed 28-pixel gap, and the left
        // column never narrows below 260.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 260 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        Grid.SetColumn(leftScroll, 0);
        Grid.SetColumn(rightHost, 2);
        grid.Children.Add(leftScroll);
        grid.Children.Add(rightHost);
        this.Content = grid;

        // The Loaded refresh picks up store changes made while the tab was unloaded. The
        // constructor's own Refresh fills the tab before its first load.
        this.Loaded += (_, _) => { _store.PropertyChanged += OnStoreChanged; this.Refresh(); };
        this.Unloaded += (_, _) => _store.PropertyChanged -= OnStoreChanged;
        this.Refresh();
    }

    private FrameworkElement PreviewButton()
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal };
        var arrows = SettingsLayoutKit.Icon(
            SettingsLayoutKit.ExpandPath, 11, IndigoTheme.TextBrush, thickness: 1.8);
        arrows.Margin = new Thickness(0, 0, 6, 0);
        label.Children.Add(arrows);
        var text = new TextBlock { Text = "Preview", Foreground = IndigoTheme.TextBrush, VerticalAlignment = VerticalAlignment.Center };
        IndigoTheme.ApplyUi(text, 12, FontWeights.Bold);
        label.Children.Add(text);
        var tile = new ChipTile
        {
            CornerRadius = new CornerRadius(16),
            StrokeThickness = 0,
            RestFill = IndigoTheme.Brush(IndigoTheme.Bg, 0.85),
            HoverFill = IndigoTheme.BgBrush,
            Padding = new Thickness(10, 5, 10, 5),
            Child = label,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            ToolTip = "Open the full-screen countdown preview.",
        };
        tile.SetAutomation("Preview");
        tile.Apply();
        // Any exception from opening the preview is caught and ignored, so it does not escape the
        // click handler.
        tile.Clicked += () =>
        {
            try
            {
                var layout = _store.CountdownLayout;
                // The preview uses the theme stored for the current layout, not a single global
                // theme.
                CountdownPreviewController.ShowFullScreenPreview(_store, layout, _store.ColorThemeFor(layout));
            }
            catch
            {
            }
        };
        return tile;
    }

    private void Refresh()
    {
        var layout = _store.CountdownLayout;
        var theme = _store.ColorThemeFor(layout);

        _layoutButtons.Children.Clear();
        // One button per CountdownLayout value, in declaration order; the current layout is
        // marked, and buttons after the first get an 8-pixel top gap.
        var layouts = (CountdownLayout[])Enum.GetValues(typeof(CountdownLayout));
        for (var index = 0; index < layouts.Length; index++)
        {
            var item = layouts[index];
            // item is a fresh local each iteration, so each lambda writes its own layout.
            var button = new LayoutPickerButton(item, item == layout, () => _store.CountdownLayout = item);
            if (index > 0) button.Margin = new Thickness(0, 8, 0, 0);
            _layoutButtons.Children.Add(button);
        }

        _colorHost.Children.Clear();
        _colorHost.Children.Add(SettingsLayoutKit.Headline("Color theme",
            layout == CountdownLayout.Leader ? LeaderColorsInfo : null));
        var rows = new StackPanel();
        // The available theme options depend on the layout, so switching layouts can change the
        // list of rows.
        var options = ColorThemeIDExtensions.OptionsFor(layout);
        for (var index = 0; index < options.Length; index++)
        {
            var option = options[index];
            // The layout captured at build time is passed along, so the choice is stored for that
            // layout.
            var row = new ThemeRow(option, option == theme, () => _store.SetColorTheme(option, layout));
            if (index > 0) row.Margin = new Thickness(0, 10, 0, 0);
            rows.Children.Add(row);
        }
        _colorHost.Children.Add(ValdemexPanel.Create(rows, 14, ValdemexPanel.DefaultRadius));

        // The preview properties are assigned only when they differ, so a refresh caused by an
        // unrelated theme property leaves the preview untouched.
        if (_preview.PreviewLayout != layout) _preview.PreviewLayout = layout;
        if (_preview.PreviewTheme != theme) _preview.PreviewTheme = theme;
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name passes the filter (the usual "all changed" signal), as do
        // CountdownLayout and any name ending in "ColorTheme"; every other property is ignored.
        if (e.PropertyName != null && e.PropertyName != nameof(SettingsStore.CountdownLayout)
            && !e.PropertyName.EndsWith("ColorTheme", StringComparison.Ordinal))
        {
            return;
        }
        // The store may raise its event off the UI thread; in that case Refresh is queued
        // asynchronously on the dispatcher instead of running inline.
        if (this.Dispatcher.CheckAccess()) this.Refresh();
        else this.Dispatcher.BeginInvoke(new Action(this.Refresh));
    }
}
