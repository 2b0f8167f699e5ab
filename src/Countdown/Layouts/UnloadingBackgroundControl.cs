using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// The Unloading Truck's painted stage: a dimming wash over the whole tile and a liquid fill whose
/// level drains as the time left runs out. The fill's surface is three layered wave bands, each
/// the sum of sine terms, and the front band carries an extra swell.
///
/// The fill is redrawn on every WPF render frame while the control is loaded; every frame is
/// computed from the clock and the time left, so nothing is carried between frames.
/// </summary>
public sealed class UnloadingBackgroundControl : UserControl
{
    private static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly CountdownViewModel _vm;
    private readonly FillElement _fill;

    public UnloadingBackgroundControl(CountdownViewModel vm, BrandPalette palette, bool embedded)
    {
        _vm = vm;
        // The control is hit-test invisible, and so are its layers.
        IsHitTestVisible = false;   // every touch goes past to the numeral

        var root = new Grid { ClipToBounds = true };
        if (embedded)
        {
            // Embedded, the stage's own gradient goes behind a light dim.
            var stage = new LinearGradientBrush(
                Color.FromRgb(0x4D, 0x4D, 0x4D), Color.FromRgb(0x1F, 0x1F, 0x1F),
                new Point(0, 0), new Point(1, 1));
            stage.Freeze();
            root.Children.Add(new Border { Background = stage, IsHitTestVisible = false });
            root.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x4D, 0, 0, 0)),
                IsHitTestVisible = false
            });
        }
        _fill = new FillElement(palette) { IsHitTestVisible = false };
        if (!embedded)
        {
            // Hosted on its own, with a heavier dimming wash standing in for the stage.
            root.Background = new SolidColorBrush(Color.FromArgb(0xBF, 0, 0, 0));
        }
        root.Children.Add(_fill);
        Content = root;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a repeated Loaded from subscribing the handler twice.
        CompositionTarget.Rendering -= OnRendering;
        CompositionTarget.Rendering += OnRendering;
        Step();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
        => CompositionTarget.Rendering -= OnRendering;

    private void OnRendering(object? sender, EventArgs e) => Step();

    private void Step()
    {
        // The floor of 1 avoids dividing by zero when Duration is 0. The level is clamped to [0,
        // 1], so overtime reads as empty.
        double duration = Math.Max(1, _vm.Duration);
        double level = Math.Max(0, Math.Min(duration, _vm.TimeLeft(DateTime.Now))) / duration;
        // A fixed UTC epoch keeps wave phase continuous across unload and reload and across local
        // clock changes.
        double t = (DateTime.UtcNow - Epoch).TotalSeconds;
        _fill.Set(level, t);
    }

    /// <summary>
    /// The three overlapping sine-wave fills that make the liquid surface. Every point comes from
    /// closed-form `sin` terms, so the output depends only on the level and `t` and there is no
    /// state to carry between frames.
    /// </summary>
    private sealed class FillElement : FrameworkElement
    {
        private static readonly (double Offset, double Amp, double Wave, double Drift, double Opacity, bool HasSwell)[] Layers =
        {
            (Offset: -26, Amp: 26, Wave: 0.8, Drift: 0.55, Opacity: 0.4,  HasSwell: false),
            (Offset: -12, Amp: 20, Wave: 0.55, Drift: -0.8, Opacity: 0.65, HasSwell: false),
            (Offset: 0,   Amp: 14, Wave: 0.38, Drift: 1.1, Opacity: 1.0,  HasSwell: true),
        };

        private readonly BrandPalette _palette;
        private double _t, _level = 1;

        public FillElement(BrandPalette palette)
        {
            _palette = palette;
            ClipToBounds = true;
        }

        public void Set(double level, double t)
        {
            _level = level;
            _t = t;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            // The centre line runs from -70 at full (level 1) to h + 70 at empty. For h = 600 it
            // moves from -70 to 670, so the surface clears both edges with its waves.
            double centreLine = -70 + (h + 140) * (1 - _level);

            int layerIndex = 0;
            foreach (var layer in Layers)
            {
                var pts = new List<Point>();
                // Sampling every 6 px, one step past w, makes sure the right edge is covered when
                // w is not a multiple of 6.
                for (double x = 0; x <= w + 6; x += 6)
                {
                    // Wave is in fractions of the width. Wave 0.5 would give two crests across the
                    // tile whatever its pixel width.
                    double u = x / w;
                    double y = centreLine + layer.Offset;
                    y += layer.Amp * Math.Sin(u * 2 * Math.PI / layer.Wave + _t * layer.Drift
                                              + layerIndex * 1.7);
                    y += layer.Amp * 0.45
                         * Math.Sin(u * 2 * Math.PI / (layer.Wave * 0.43) - _t * layer.Drift * 1.3);
                    if (layer.HasSwell) y += Swell(u, _t);
                    pts.Add(new Point(x, y));
                }

                var fillPath = new StreamGeometry();
                using (var gc = fillPath.Open())
                {
                    gc.BeginFigure(pts[0], true, true);
                    for (int i = 1; i < pts.Count; i++)
                        gc.LineTo(pts[i], true, false);
                    // The fill is closed 40 px below the bottom so the bottom edge never shows.
                    gc.LineTo(new Point(w + 6, h + 40), true, false);
                    gc.LineTo(new Point(0, h + 40), true, false);
                }
                fillPath.Freeze();

                // The gradient is laid out in absolute pixels, starting just above the band's
                // surface, so its colour follows the liquid level rather than the path's bounds.
                double bandTop = centreLine + layer.Offset - layer.Amp * 1.5;
                var bandFill = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, bandTop),
                    EndPoint = new Point(0, Math.Max(bandTop + 200, h)),
                    SpreadMethod = GradientSpreadMethod.Pad
                };
                bandFill.GradientStops.Add(
                    new GradientStop(BrandPalette.WithOpacity(_palette.Deep, layer.Opacity), 0));
                bandFill.GradientStops.Add(
                    new GradientStop(BrandPalette.WithOpacity(_palette.Deep, layer.Opacity), 0.45));
                bandFill.GradientStops.Add(
                    new GradientStop(BrandPalette.WithOpacity(_palette.Deeper, layer.Opacity), 1.0));
                bandFill.Freeze();

                dc.DrawGeometry(bandFill, null, fillPath);
                layerIndex++;
            }
        }

        private static double Swell(double u, double t)
        {
            return 28 * Math.Sin(u * 2 * Math.PI * 1.6 + t * 0.45)
                   + 18 * Math.Sin(u * 2 * Math.PI * 2.7 - t * 0.33 + 1.1);
        }
    }
}
