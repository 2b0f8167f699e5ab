using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Valdemex.Theme;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// The countdown's leader sweep: a wedge that opens clockwise from twelve o'clock around
/// <see cref="Center"/> as the current second runs out, plus faint hairlines crossing at that
/// centre. The wedge is derived from the view model's time left at each render; until a centre
/// has been set nothing is drawn.
/// </summary>
internal sealed class LeaderSweepElement : DefaultAnimatedElement
{
    private readonly CountdownViewModel _vm;
    private Color _accent;
    private Point _center = new Point(double.NaN, double.NaN);
    private readonly Pen _linePen;

    public LeaderSweepElement(CountdownViewModel vm, Color accent)
    {
        _vm = vm;
        _accent = accent;
        // The hairlines are white at 12% alpha: 255 * 0.12 rounds to 31.
        var line = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(Colors.White.A * 0.12), Colors.White.R, Colors.White.G, Colors.White.B));
        line.Freeze();
        _linePen = new Pen(line, 1);
        _linePen.Freeze();
    }

    public Color Accent
    {
        get => _accent;
        set { _accent = value; InvalidateVisual(); }
    }

    // Unset until the layout has run: a Fall Card rehosted before its first layout pass reads
    // (0,0), and plotting a sweep disc around the top-left corner is a flicker nobody asked for.
    public Point Center
    {
        get => _center;
        set
        {
            // A LayoutUpdated handler that writes Center hands the Dispatcher a fresh layout
            // step, so writing the same point again must not re-invalidate.
            if (double.IsNaN(_center.X) || Math.Abs(_center.X - value.X) > 0.25 ||
                Math.Abs(_center.Y - value.Y) > 0.25)
            {
                _center = value;
                InvalidateVisual();
            }
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // A NaN X marks a centre that has never been set, so nothing is drawn before layout.
        if (w <= 0 || h <= 0 || double.IsNaN(_center.X)) return;
        var c = _center;
        // One radius that reaches every corner from wherever the centre sits, so the first hairline
        // (straight down from the centre) runs edge to edge and every other ray is just a cut of it.
        double r = 2 * (w + h);
        double t = _vm.TimeLeft(DateTime.Now);
        // frac is the part of the current second already spent. With t = 3.3 it is 4 - 3.3 = 0.7,
        // so the wedge covers 70% of the turn. At a whole second it is 0 and no wedge is drawn.
        double frac = Math.Ceiling(t) - t;
        if (frac > 0)
        {
            var wedge = new StreamGeometry();
            using (var gc = wedge.Open())
            {
                gc.BeginFigure(c, true, true);
                gc.LineTo(new Point(c.X, c.Y - r), true, false);   // twelve
                // A single small arc covers at most half a turn, so past half a second the wedge
                // is drawn as two arcs.
                var mid = Math.Min(frac, 0.5);
                gc.ArcTo(PointAt(c, r, mid), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                if (frac > 0.5)
                    gc.ArcTo(PointAt(c, r, frac), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            }
            wedge.Freeze();
            // The brush is rebuilt on every render because the accent can change through Accent
            // between frames.
            var fill = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(0.32 * 255), _accent.R, _accent.G, _accent.B));
            dc.DrawGeometry(fill, null, wedge);
        }
        dc.DrawLine(_linePen, new Point(c.X, c.Y - r), new Point(c.X, c.Y + r));
        dc.DrawLine(_linePen, new Point(c.X - r, c.Y), new Point(c.X + r, c.Y));
        // Dividing by sqrt(2) keeps the diagonals at the same length r as the straight hairlines.
        double d = r / Math.Sqrt(2);
        dc.DrawLine(_linePen, new Point(c.X - d, c.Y - d), new Point(c.X + d, c.Y + d));
        dc.DrawLine(_linePen, new Point(c.X - d, c.Y + d), new Point(c.X + d, c.Y - d));
    }

    // Progress runs clockwise from twelve; WPF uses screen coordinates (y down) and radians,
    // so an on-screen-clockwise step is +cos / +sin.
    private static Point PointAt(Point c, double r, double progress)
    {
        // Progress 0 maps to -90 degrees, which is twelve o'clock. Progress 0.25 maps to 0
        // degrees, which is three o'clock.
        double angle = (-90 + 360 * progress) * Math.PI / 180;
        return new Point(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle));
    }
}

/// <summary>
/// The countdown's mm:ss display: one tracked text run with monospaced digits in a Viewbox that
/// only ever shrinks it, refreshed (with a digit bump) whenever the remaining seconds change.
/// </summary>
internal sealed class TraceDigitsControl : Grid
{
    private readonly CountdownViewModel _vm;
    private readonly DefaultTrackedText _text;

    public TraceDigitsControl(CountdownViewModel vm)
    {
        _vm = vm;
        // The fixed 900 x 440 box is the space the Viewbox fits into. With DownOnly it shrinks the
        // 270pt text to fit but never enlarges it.
        Width = 900;
        Height = 440;
        _text = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Display(FontWeights.ExtraBold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.ExtraBold),
            FontSize = 270,
            Foreground = IndigoTheme.Fixed.TextBrush,
            Tracking = 2,
            MonospaceDigits = true,
            Text = Format(vm.Remaining),
        };
        Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _text,
        });
        // The handler is attached only while loaded, so an unloaded control is not kept alive by
        // the view model's event. Sync catches any change that happened while detached and does so
        // without a bump.
        Loaded += (_, _) => { _vm.PropertyChanged += OnVm; Sync(); };
        Unloaded += (_, _) => _vm.PropertyChanged -= OnVm;
    }

    private static string Format(int remaining)
    {
        // Negative remaining time is shown as 00:00. Minutes are not capped, so 6000 s formats as
        // "100:00".
        int r = Math.Max(0, remaining);
        return $"{r / 60:00}:{r % 60:00}";
    }

    private void Sync()
    {
        string s = Format(_vm.Remaining);
        if (_text.Text != s) _text.Text = s;
    }

    private void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CountdownViewModel.Remaining)) return;
        string next = Format(_vm.Remaining);
        if (_text.Text == next) return;
        _text.Text = next;
        // The bump fires only when the visible text actually changes, not on every Remaining
        // notification.
        DefaultDigitMotion.Bump(_text);
    }
}
