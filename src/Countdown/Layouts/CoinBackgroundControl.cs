/*
 * Draws an animated background of ten soft circular blobs: ten radial-gradient rectangles sit in a
 * clipped grid over the palette's ink brush, and each fades from its color to transparent. While
 * the control is loaded, a per-frame rendering hook, throttled to about 30 updates per second,
 * derives a back-and-forth phase from wall-clock time. It blends each blob's keyframe row for that
 * phase and moves that blob's brush center, radius and stops in place. Update needs a non-zero
 * ActualWidth and ActualHeight, so nothing moves until layout has sized the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// Moving coin background: ten soft circular blobs drifting on fixed orbits over the dark ink base.
/// Keyframes are interpolated per frame so all lanes share one timeline.
/// </summary>
public sealed class CoinBackgroundControl : UserControl
{
    // Per keyframe: {x%, y%, stop1%, stop2%}
    private static readonly double[][] K0 = {
        new double[]{93,63,8.39,38.58}, new double[]{33,-7,8.39,22.11}, new double[]{84,7,8.39,22.56},
        new double[]{14,5,8.39,22.56}, new double[]{7,96,8.39,22.56}, new double[]{93,90,8.39,22.56},
        new double[]{3,61,8.39,39.67}, new double[]{94,59,8.39,49.58}, new double[]{48,63,8.39,34.82},
        new double[]{96,78,8.39,31.77} };
    /// <summary>
    /// Middle keyframe, reached at phase 0.5; row i in K0, K50 and K100 always drives brush i.
    /// </summary>
    private static readonly double[][] K50 = {
        new double[]{2,59,12.89,42.95}, new double[]{42,10,8.39,41.69}, new double[]{75,29,8.39,20.49},
        new double[]{5,16,8.39,30.1}, new double[]{36,91,8.39,24.6}, new double[]{70,91,8.39,24.6},
        new double[]{54,73,9,26.83}, new double[]{57,76,9,49.05}, new double[]{11,53,9,26.17},
        new double[]{70,70,9,22.15} };
    /// <summary>
    /// End keyframe, reached at phase 1; phase 0 gives K0, so the blobs run K100, K50, K0, K50,
    /// K100 and repeat.
    /// </summary>
    private static readonly double[][] K100 = {
        new double[]{93,63,8.39,38.58}, new double[]{76,-3,8.39,59.32}, new double[]{97,18,8.39,28.53},
        new double[]{42,18,8.39,28.53}, new double[]{66,95,8.39,28.53}, new double[]{46,92,8.39,28.53},
        new double[]{102,16,24.72,47.49}, new double[]{22,52,10.2,50.46}, new double[]{48,63,8.39,34.82},
        new double[]{97,51,6.29,20.79} };

    /// <summary>
    /// A fixed reference instant, so the phase depends only on wall-clock time and every instance
    /// computes the same phase.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Indexed by blob number; Update changes these brushes in place each time, so they must stay
    /// unfrozen.
    /// </summary>
    private readonly Media.RadialGradientBrush[] _brushes = new Media.RadialGradientBrush[10];
    private readonly Grid _root;
    /// <summary>
    /// Seconds since Epoch at the last update; it starts at 0, so the first rendering frame always
    /// updates.
    /// </summary>
    private double _lastUpdate = 0;

    public CoinBackgroundControl(BrandPalette palette)
    {
        IsHitTestVisible = false;
        var colors = new[]
        {
            palette.Deep, Colors.Black, Colors.Black, Colors.Black, Colors.Black, Colors.Black,
            palette.Deeper, palette.Deeper, BrandPalette.WithOpacity(palette.Deep, 0.8), palette.Deep
        };
        _root = new Grid { Background = palette.InkBrush, ClipToBounds = true };
        // Ball-1 must render on top of ball-10 (later children render above earlier ones).
        for (var i = 9; i >= 0; i--)
        {
            var c = colors[i];
            var brush = new Media.RadialGradientBrush { MappingMode = BrushMappingMode.RelativeToBoundingBox,
                SpreadMethod = GradientSpreadMethod.Pad };
            brush.GradientStops.Add(new GradientStop(c, 0));
            // The end stop keeps the start color's RGB with zero alpha, so the fade stays in that
            // hue rather than blending toward another color.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            _brushes[i] = brush;
            // A Rectangle with no set size stretches to fill the grid, so each gradient spans the
            // whole control.
            _root.Children.Add(new Shapes.Rectangle { Fill = brush, IsHitTestVisible = false });
        }
        Content = _root;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler first keeps a single subscription if Loaded fires again after an
        // Unloaded.
        Media.CompositionTarget.Rendering -= OnRendering;
        Media.CompositionTarget.Rendering += OnRendering;
        // Positions the blobs at once rather than waiting for the first throttled frame.
        Update();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
        => Media.CompositionTarget.Rendering -= OnRendering;

    private void OnRendering(object sender, EventArgs e)
    {
        var t = (DateTime.UtcNow - Epoch).TotalSeconds;
        // At 60 Hz, frames are about 0.0167 s apart, so roughly every other frame updates.
        if (t - _lastUpdate < 1.0 / 30) return; // gradients don't need full frame rate
        _lastUpdate = t;
        Update();
    }

    private void Update()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // A zero width or height would make the RadiusX and RadiusY divisions below meaningless.
        if (w <= 0 || h <= 0) return;

        // Each half-cycle takes 15 s, so cycle lies in [0, 2) and p goes 1 to 0 to 1 every 30 s;
        // cycle 0.3 gives p 0.7, and cycle 1 gives p 0.
        var cycle = (DateTime.UtcNow - Epoch).TotalSeconds / 15.0 % 2.0;
        var p = 1 - (cycle < 1 ? cycle : 2 - cycle); // 1 -> 0 -> 1

        for (var i = 0; i < 10; i++)
        {
            var v = Blend(i, p); // [xPct, yPct, stop1, stop2]
            // Keyframe percentages can fall outside 0 to 100, such as -7 or 102, so blob centers
            // can lie beyond the edges.
            var cx = w * v[0] / 100;
            var cy = h * v[1] / 100;
            // "farthest-corner" extent: distance from the center to the farthest corner.
            var r = Math.Max(Math.Max(Hyp(cx, cy), Hyp(w - cx, cy)), Math.Max(Hyp(cx, h - cy), Hyp(w - cx, h - cy)));
            if (r < 1) r = 1;
            var b = _brushes[i];
            // With RelativeToBoundingBox, the center is a fraction of the size, and setting the
            // origin equal to it keeps the gradient symmetric.
            var center = new Point(v[0] / 100, v[1] / 100);
            b.Center = center;
            b.GradientOrigin = center;
            // Dividing r by each dimension separately keeps the blob round in pixels on a
            // non-square control.
            b.RadiusX = r / w;
            b.RadiusY = r / h;
            b.GradientStops[0].Offset = v[2] / 100;
            // The second stop stays at least 0.1 percentage points past the first, so the stops
            // never coincide or swap; for example, stops of 9 and 8 become 0.09 and 0.091.
            b.GradientStops[1].Offset = Math.Max(v[3], v[2] + 0.1) / 100;
        }
    }

    private static double Hyp(double a, double b) => Math.Sqrt(a * a + b * b);

    /// <summary>Per-component linear interpolation between the keyframes.</summary>
    private static double[] Blend(int i, double p)
    {
        double[] a, b;
        double local;
        // local rescales each half to 0..1: p=0.25 lies halfway from K0 to K50, and p=0.75 lies
        // halfway from K50 to K100.
        if (p < 0.5) { a = K0[i]; b = K50[i]; local = p * 2; }
        else { a = K50[i]; b = K100[i]; local = (p - 0.5) * 2; }
        var o = new double[4];
        // Row 0's x at p=0.25 is 93 + (2 - 93) * 0.5 = 47.5.
        for (var k = 0; k < 4; k++) o[k] = a[k] + (b[k] - a[k]) * local;
        return o;
    }
}
