/*
 * Supports frame-driven decorations and a digit-change animation. DefaultAnimatedElement
 * subscribes to the static per-frame rendering event on Loaded and unsubscribes on Unloaded, and
 * the _attached flag allows at most one subscription. Each accepted frame calls InvalidateVisual
 * so the subclass redraws, unless MinFrameInterval seconds have not yet passed.
 * DefaultDigitMotion.Bump restarts a slide-and-fade on any element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// Base for frame-driven decorations: redraws on every rendering frame while loaded, optionally
/// throttled to a minimum interval.
/// </summary>
internal abstract class DefaultAnimatedElement : FrameworkElement
{
    private bool _attached;
    /// <summary>
    /// Measured in ReferenceSeconds; it starts at 0, so the first throttled frame always passes.
    /// </summary>
    private double _lastFrame;

    protected DefaultAnimatedElement()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        if (_attached) return;
        _attached = true;
        // OnAttached runs on each attach and before the frame handler is added, so subclass setup
        // precedes any redraw.
        OnAttached();
        CompositionTarget.Rendering += OnFrame;
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    protected virtual void OnAttached() { }

    /// <summary>Minimum seconds between decoration updates (0 = every frame).</summary>
    protected virtual double MinFrameInterval => 0;

    private void OnFrame(object sender, EventArgs e)
    {
        var min = MinFrameInterval;
        if (min > 0)
        {
            var now = ReferenceSeconds();
            // With a 0.1 s minimum, a frame at 10.05 after one at 10.0 is skipped.
            if (now - _lastFrame < min) return;
            _lastFrame = now;
        }
        InvalidateVisual();
    }

    /// <summary>Seconds elapsed since 2001-01-01 UTC.</summary>
    public static double ReferenceSeconds()
        => (DateTime.UtcNow - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
}

/// <summary>Micro "count up" for a changed digit: slides 10px up + fades in over 250ms.</summary>
internal static class DefaultDigitMotion
{
    public static void Bump(UIElement e)
    {
        // A frozen transform cannot be animated, so it is replaced, as is any transform that is
        // not a TranslateTransform.
        if (e.RenderTransform is not TranslateTransform tt || tt.IsFrozen)
        {
            tt = new TranslateTransform();
            e.RenderTransform = tt;
        }
        var dur = new Duration(TimeSpan.FromSeconds(0.25));
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // BeginAnimation replaces a running animation, so a rapid second change restarts at -10 px
        // and opacity 0.4.
        tt.BeginAnimation(TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(-10, 0, dur) { EasingFunction = easing });
        e.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.4, 1, dur) { EasingFunction = easing });
    }
}
