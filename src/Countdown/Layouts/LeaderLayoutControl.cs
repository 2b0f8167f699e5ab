/*
 * Builds a centered badge from a thin outer ring, a gradient disc, four faint crosshair lines and
 * the clock text. The text sits in a down-only Viewbox capped at 90% of the disc. All sizes derive
 * from ScreenHeight through Relayout. The constructor calls Relayout once, and the setter calls it
 * again when the height moves by at least half a unit. While loaded, it listens for Remaining
 * changes and bumps the number only when its text actually changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// Compact LEADER preset: one ring, one crosshair, one number. The frame follows the screen
/// height, so it's resized, never rebuilt.
/// </summary>
internal sealed class LeaderLayoutControl : Grid
{
    private readonly CountdownViewModel _vm;
    private readonly bool _useMinutes;
    private readonly Ellipse _ring, _disc;
    private readonly Rectangle _hLine, _vLine, _d1, _d2;
    private readonly DefaultTrackedText _number;
    private readonly Grid _numberHost;
    private readonly Viewbox _numberGuard;
    private readonly TranslateTransform _numberShift;
    /// <summary>
    /// Default height used until ScreenHeight is set.
    /// </summary>
    private double _screenHeight = 900;

    public LeaderLayoutControl(CountdownViewModel vm, BrandPalette palette)
    {
        _vm = vm;
        _useMinutes = vm.UsesMinutes;

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;

        // No fill, so only the ring's stroke shows around the disc.
        _ring = new Ellipse { StrokeThickness = 2, Fill = null };
        _disc = new Ellipse();
        _hLine = new Rectangle { Height = 1, Fill = CrossBrush() };
        _vLine = new Rectangle { Width = 1, Fill = CrossBrush() };
        _d1 = new Rectangle
        {
            Height = 1,
            Fill = CrossBrush(),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(45)
        };
        _d2 = new Rectangle
        {
            Height = 1,
            Fill = CrossBrush(),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-45)
        };

        _number = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Display(FontWeights.ExtraBold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.ExtraBold),
            Foreground = IndigoTheme.Fixed.TextBrush,
            MonospaceDigits = true,
            Text = vm.ClockText,
        };

        // Guarded number: a down-only Viewbox caps the clock at 90% of the disc so a long
        // string never spills past it; the vertical nudge is a render transform on the host
        // so it contributes nothing to layout.
        _numberGuard = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _number
        };
        _numberShift = new TranslateTransform();
        _numberHost = new Grid
        {
            RenderTransform = _numberShift,
            IsHitTestVisible = false
        };
        _numberHost.Children.Add(_numberGuard);

        // Added in back-to-front order: ring, disc, crosshair lines, then the number on top.
        Children.Add(_ring);
        Children.Add(_disc);
        Children.Add(_hLine);
        Children.Add(_vLine);
        Children.Add(_d1);
        Children.Add(_d2);
        Children.Add(_numberHost);

        foreach (var e in new FrameworkElement[] { _ring, _disc, _hLine, _vLine, _d1, _d2 })
        {
            e.HorizontalAlignment = HorizontalAlignment.Center;
            e.VerticalAlignment = VerticalAlignment.Center;
            e.IsHitTestVisible = false;
        }

        ApplyPalette(palette);
        Relayout();

        // Syncs on load, since text changes made while unloaded were missed. This path does not
        // bump.
        Loaded += (_, _) => { _vm.PropertyChanged += OnVm; Sync(); };
        Unloaded += (_, _) => _vm.PropertyChanged -= OnVm;
    }

    private static Brush CrossBrush()
    {
        // Each call returns a new frozen brush of white at about 10% alpha.
        var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * 0.1), 255, 255, 255));
        b.Freeze();
        return b;
    }

    public double ScreenHeight
    {
        get => _screenHeight;
        set
        {
            // Changes under half a unit are ignored to avoid repeated relayouts.
            if (Math.Abs(_screenHeight - value) < 0.5) return;
            _screenHeight = value;
            Relayout();
        }
    }

    public void ApplyPalette(BrandPalette p)
    {
        _ring.Stroke = BrandPalette.BrushWithOpacity(p.Light, 0.4);
        _disc.Fill = p.DiscGradient;
    }

    private void Relayout()
    {
        // ring = clamp(screenH - 440, 420, 700); the disc and number scale from it.
        double ring = Math.Min(Math.Max(_screenHeight - 440, 420), 700);
        double scale = ring / 540.0;
        double disc = 420 * scale;
        double fontBox = 250 * scale * (_useMinutes ? 0.62 : 1.0);

        Width = ring;
        Height = ring;

        // An Ellipse draws its stroke inside its bounds. Growing it by the thickness puts the
        // stroke's centerline on a circle of diameter ring.
        _ring.Width = ring + _ring.StrokeThickness;
        _ring.Height = ring + _ring.StrokeThickness;

        _disc.Width = disc;
        _disc.Height = disc;
        _hLine.Width = disc;
        _vLine.Height = disc;
        _d1.Width = disc;
        _d2.Width = disc;

        _number.FontSize = fontBox;
        _numberGuard.MaxWidth = disc * 0.9;
        _numberGuard.MaxHeight = disc * 0.9;
        // A negative Y raises the number by 6% of its font size.
        _numberShift.Y = -fontBox * 0.06;
    }

    private void Sync()
    {
        if (_number.Text != _vm.ClockText) _number.Text = _vm.ClockText;
    }

    private void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Remaining triggers an update; other property names are ignored.
        if (e.PropertyName != nameof(CountdownViewModel.Remaining)) return;
        if (_number.Text != _vm.ClockText)
        {
            _number.Text = _vm.ClockText;
            DefaultDigitMotion.Bump(_number);
        }
    }
}
