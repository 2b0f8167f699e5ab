/*
 * Shows an 8 px dot that pulses while loaded. Start launches five forever-repeating,
 * auto-reversing animations on the dot's scale and opacity and on its shadow's blur and opacity.
 * Stop, run on Unloaded, clears them by passing null. SetColor swaps the fill and shadow color
 * without interrupting the pulse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Shapes = System.Windows.Shapes;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// Glow dot under the countdown clock (DefaultLayout): an 8px dot whose scale (1→1.45) and
/// opacity (0.55→1) pulse over a 1.1s ease-in-out loop, wrapped in a colored drop shadow.
/// </summary>
internal sealed class DefaultPulsingDot : Grid
{
    private readonly Shapes.Ellipse _dot;
    private readonly DropShadowEffect _glow;
    /// <summary>
    /// One transform scales both axes about the dot's center; at 1.45 the dot draws past its 8 px
    /// cell, since render transforms don't change layout and the Grid does not clip.
    /// </summary>
    private readonly ScaleTransform _scale = new(1, 1);

    public DefaultPulsingDot(Color color)
    {
        Width = 8;
        Height = 8;
        IsHitTestVisible = false;

        _glow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 4, Opacity = 0.35, Color = color };
        _dot = new Shapes.Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(color), Opacity = 0.55,
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _scale, Effect = _glow };
        Children.Add(_dot);
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    public void SetColor(Color c)
    {
        _dot.Fill = new SolidColorBrush(c);
        // The shadow's color is not animated, so setting it directly leaves the running blur and
        // opacity animations untouched.
        _glow.Color = c;
    }

    private static DoubleAnimation Pulse(double from, double to)
        => new(from, to, new Duration(TimeSpan.FromSeconds(1.1)))
        {
            // AutoReverse makes one full there-and-back cycle take 2.2 s.
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

    private void Start()
    {
        // All five animations start in the same call with the same duration, so they stay in
        // phase.
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, Pulse(1, 1.45));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, Pulse(1, 1.45));
        _dot.BeginAnimation(OpacityProperty, Pulse(0.55, 1));
        _glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Pulse(4, 14));
        _glow.BeginAnimation(DropShadowEffect.OpacityProperty, Pulse(0.35, 0.95));
    }

    private void Stop()
    {
        // Passing null removes each animation, and each property returns to its base value of 1,
        // 0.55, 4 or 0.35.
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _dot.BeginAnimation(OpacityProperty, null);
        _glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        _glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
    }
}
