/*
 * Builds a full-screen reminder on a Canvas: a wide radial glow, a centered column, and a footer.
 * The column holds a bell, a pill tag with the meeting's local start time, the meeting title, and
 * Got it and Snooze buttons that call the view model's Acknowledge and Snooze. A Canvas ignores
 * alignment, so LayoutAll measures and places the glow, column and footer by hand on Loaded and on
 * every size change.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Controls;
using Valdemex.Countdown.Layouts;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Countdown;

/// <summary>
/// Reminder takeover: glow background with the bell, the reminded title, the local start time
/// and Snooze / Got it.
/// </summary>
public sealed class ReminderScreenControl : UserControl
{
    private readonly CountdownViewModel _vm;
    private readonly Canvas _canvas;
    private readonly Ellipse _glow;
    private readonly StackPanel _column;
    private readonly TextBlock _footer;

    public ReminderScreenControl(CountdownViewModel vm, SettingsStore settings)
    {
        _canvas = new Canvas { ClipToBounds = true };
        _vm = vm;
        DataContext = vm;
        var pal = BrandPalette.Valdemex;
        _canvas.Background = pal.BackgroundGradient;

        var glowBrush = new RadialGradientBrush { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5, RadiusY = 0.5 };
        glowBrush.GradientStops.Add(new GradientStop(BrandPalette.WithOpacity(pal.Light, 0.20), 0));
        glowBrush.GradientStops.Add(new GradientStop(BrandPalette.WithOpacity(pal.Light, 0), 1));
        // The brush never changes after setup, so it can be frozen.
        glowBrush.Freeze();
        _glow = new Ellipse { Width = 680, Height = 680, Fill = glowBrush, IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(2.7, 0.85) };
        _canvas.Children.Add(_glow);

        _column = new StackPanel { Orientation = Orientation.Vertical };
        var bell = new ReminderBellControl { HorizontalAlignment = HorizontalAlignment.Center };
        _column.Children.Add(bell);

        var tag = BuildTag(pal);
        tag.Margin = new Thickness(0, 26, 0, 0);
        _column.Children.Add(tag);

        var title = new DefaultTrackedText
        {
            Text = vm.Meeting.Title, FontFamily = IndigoTheme.Display(FontWeights.Bold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.Bold), FontSize = 48, Tracking = -0.96,
            Foreground = IndigoTheme.Fixed.TextBrush, Wrap = true, MaxWidth = 820,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0)
        };
        _column.Children.Add(title);

        // For 1 the tooltip reads "1 minute", and for 5 it reads "5 minutes".
        var snoozeLabel = settings.ReminderSnoozeMinutes == 1 ? "minute" : "minutes";
        var snooze = new IndigoScreenButton("Snooze", IndigoScreenButtonKind.Secondary, pal)
        { Margin = new Thickness(14, 0, 0, 0), ToolTip = $"Remind me again in {settings.ReminderSnoozeMinutes} {snoozeLabel}." };
        snooze.Click += (_, _) => _vm.Snooze();
        var got = new IndigoScreenButton("Got it", IndigoScreenButtonKind.Primary, pal)
        { ToolTip = "Dismiss this reminder." };
        got.Click += (_, _) => _vm.Acknowledge();
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0) };
        // Got it is added first, so it sits left of Snooze, and Snooze's 14 px left margin
        // provides the gap.
        btnRow.Children.Add(got);
        btnRow.Children.Add(snooze);
        _column.Children.Add(btnRow);
        _canvas.Children.Add(_column);

        _footer = new TextBlock { Text = "Powered by Valdemex", FontFamily = IndigoTheme.Ui(FontWeights.Normal),
            FontWeight = IndigoTheme.UiWeight(FontWeights.Normal), FontSize = 13, Foreground = pal.MutedBrush,
            IsHitTestVisible = false };
        _canvas.Children.Add(_footer);

        Content = _canvas;
        _canvas.SizeChanged += (_, _) => LayoutAll();
        Loaded += (_, _) => LayoutAll();
    }

    private Border BuildTag(BrandPalette pal)
    {
        // "t" is the current culture's short time pattern, so the text follows the user's locale.
        var text = _vm.Meeting.Start.ToString("t", CultureInfo.CurrentCulture);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var clock = new ReminderClockIcon { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(clock);
        row.Children.Add(new TextBlock { Text = "Your reminder at " + text,
            FontFamily = IndigoTheme.Ui(FontWeights.Bold), FontWeight = IndigoTheme.UiWeight(FontWeights.Bold),
            FontSize = 13, Foreground = pal.MintBrush, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0) });
        var border = new Border { Child = row, Padding = new Thickness(16, 8, 16, 8), CornerRadius = new CornerRadius(16),
            Background = BrandPalette.BrushWithOpacity(pal.Light, 0.12), HorizontalAlignment = HorizontalAlignment.Center };
        Pill.SetIsPill(border, true);
        return border;
    }

    private void LayoutAll()
    {
        var w = _canvas.ActualWidth;
        var h = _canvas.ActualHeight;
        // Before the canvas has a size, there is nothing to center against.
        if (w <= 0 || h <= 0) return;
        Canvas.SetLeft(_glow, w / 2 - _glow.Width / 2);
        // The glow's center sits on the top edge, and the clipping canvas hides its upper half.
        Canvas.SetTop(_glow, 0 - _glow.Height / 2);
        // This leaves a 60 px inset on each side, so w=1000 gives an 880 px column at left 60; the
        // Max keeps the width from going negative on very narrow canvases.
        var colWidth = Math.Max(0, w - 120);
        _column.Width = colWidth;
        // The column is measured now because its DesiredSize height is needed before it can be
        // placed vertically.
        _column.Measure(new Size(colWidth, double.PositiveInfinity));
        Canvas.SetLeft(_column, 60);
        // The column centers at 46% of the height: h=1000 with a 400 px column gives a top of 260.
        Canvas.SetTop(_column, h * 0.46 - _column.DesiredSize.Height / 2);

        _footer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_footer, w / 2 - _footer.DesiredSize.Width / 2);
        // The footer's vertical center sits 48 px above the bottom edge.
        Canvas.SetTop(_footer, h - 48 - _footer.DesiredSize.Height / 2);
    }
}
