/*
 * Shows the view model's remaining time as mm:ss, squeezed horizontally in step with the
 * fractional second, and provides helpers for digit text. On every rendering frame while loaded,
 * Update sizes the control from the tallest ancestor height that ScreenHeight finds. It rewrites
 * the text only when the shown string changes and sets ScaleX from the angle. The digits sit in a
 * shrink-only Viewbox inside a border that carries a drop-shadow glow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

internal static class ClockDigitsUtil
{
    /// <summary>
    /// Returns the largest ActualHeight from this element up through its visual ancestors, stopping
    /// at the child of the first Viewbox; it returns 900 when every height is still 0, as before
    /// layout.
    /// </summary>
    public static double ScreenHeight(FrameworkElement e)
    {
        var h = 0.0;
        // Walk up the visual tree, stopping at a Viewbox or a non-visual element.
        for (DependencyObject o = e; o != null; o = o is Visual ? VisualTreeHelper.GetParent(o) : null)
        {
            if (o is FrameworkElement f && f.ActualHeight > h) h = f.ActualHeight;
            // The Viewbox's child is counted before the walk stops, so the Viewbox and the
            // elements above it are left out.
            if (o is Visual && VisualTreeHelper.GetParent(o) is Viewbox) break;
        }
        return h > 0 ? h : 900;
    }
    /// <summary>
    /// When lo is greater than hi, the result is always hi.
    /// </summary>
    public static double Clamp(double v, double lo, double hi) => Math.Min(Math.Max(v, lo), hi);

    /// <summary>
    /// Monospaced digits keep the text width steady as digits change, and the centered transform
    /// origin makes any squeeze act around the middle.
    /// </summary>
    public static DefaultTrackedText MakeDigits(double size)
    {
        return new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Display(FontWeights.ExtraBold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.ExtraBold),
            FontSize = size,
            Foreground = IndigoTheme.Fixed.TextBrush,
            Tracking = 2,
            MonospaceDigits = true,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
    }

    /// <summary>Wraps in a Viewbox that shrinks (never grows) to fit the container.</summary>
    public static Viewbox Guard(FrameworkElement digits) => new()
    {
        Stretch = Stretch.Uniform,
        StretchDirection = StretchDirection.DownOnly,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Child = digits
    };
}

/// <summary>
/// CoinLayout digits: the text is squeezed horizontally by max(0.001, cos(angle)) around its center,
/// angle = -90 + 180*frac, where frac = ceil(t) - t. Each second the digits turn edge-on, face
/// front and turn edge-on again.
/// </summary>
public sealed class CoinLayoutControl : UserControl
{
    private readonly CountdownViewModel _vm;
    private readonly DefaultTrackedText _text;
    /// <summary>
    /// The last applied height; it starts at 0, so the first Update always applies a size.
    /// </summary>
    private double _size;
    private readonly ScaleTransform _scale = new(1, 1);
    private string _shown = "";

    public CoinLayoutControl(CountdownViewModel vm, BrandPalette palette)
    {
        _vm = vm;
        IsHitTestVisible = false;
        _text = ClockDigitsUtil.MakeDigits(380 * 0.55);
        _text.RenderTransform = _scale;
        var glow = new System.Windows.Media.Effects.DropShadowEffect { Color = palette.Accent, Opacity = 0.35,
            BlurRadius = 36, ShadowDepth = 12, Direction = 270 };
        Content = new Border { Child = ClockDigitsUtil.Guard(_text), Effect = glow,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        HorizontalAlignment = HorizontalAlignment.Center;
        Height = 480;
        // Before layout, ScreenHeight falls back to 900, so the height is 460 and the font size is
        // 253.
        Update(DateTime.Now);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= OnRendering;
        CompositionTarget.Rendering += OnRendering;
        Update(DateTime.Now);
    }
    private void OnUnloaded(object sender, RoutedEventArgs e) => CompositionTarget.Rendering -= OnRendering;
    private void OnRendering(object sender, EventArgs e) => Update(DateTime.Now);

    private void Update(DateTime now)
    {
        // A 1080 px screen gives 640, clamped to 560; an 800 px screen gives 360, raised to 380.
        var height = ClockDigitsUtil.Clamp(ClockDigitsUtil.ScreenHeight(this) - 440, 380, 560);
        // The 0.5 tolerance avoids re-sizing and re-laying out on every frame for negligible
        // changes.
        if (Math.Abs(height - _size) > 0.5)
        {
            _size = height;
            Height = height;
            _text.FontSize = height * 0.55;
        }
        var t = _vm.TimeLeft(now);
        // Rounding up makes 4.2 s show 00:05, and negative remaining time shows 00:00.
        var raw = Math.Max(0, (int)Math.Ceiling(t));
        var frac = Math.Ceiling(t) - t;
        // At t=4.2, frac is 0.8, the angle is 54° and the scale is 0.588; at t=4.5 the angle is 0°
        // and the text is full width; at a whole second the angle is -90°.
        var angle = -90 + 180 * frac;
        // Minutes are not wrapped into hours: 3725 s shows 62:05.
        var shown = $"{raw / 60:00}:{raw % 60:00}";
        // Setting Text only on change avoids re-measuring the text on every frame.
        if (shown != _shown)
        {
            _shown = shown;
            _text.Text = shown;
        }
        var scale = Math.Cos(angle * Math.PI / 180);
        // The 0.001 floor keeps the edge-on text a sliver instead of a zero scale.
        _scale.ScaleX = Math.Max(0.001, scale);
    }
}
