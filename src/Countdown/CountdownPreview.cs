/*
 * Builds the countdown previews and a small countdown card. CountdownPreviewRun plays a sample
 * meeting due a few seconds from now and starts it again when it completes or when the countdown
 * duration setting changes. It listens to the settings store only between its Loaded and Unloaded
 * events. AnimatedCountdownPreview scales a fixed-size run into its own bounds and rebuilds it
 * whenever its layout or theme changes. CountdownMiniControl mirrors a live CountdownViewModel
 * through its property changes while loaded and sends clicks to JoinNow, Cancel and Restore.
 * CountdownPreviewController keeps at most one full-screen preview window in static fields and
 * closes it on Escape or a click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Countdown.Layouts;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Countdown;

/// <summary>
/// Plays the chosen countdown for a single sample meeting, forever — for the previews.
/// Restarts itself when it reaches "now".
/// </summary>
internal sealed class CountdownPreviewRun : ContentControl
{
    /// <summary>
    /// Read for CountdownSeconds on each start, and watched for changes to it between Loaded and
    /// Unloaded.
    /// </summary>
    private readonly SettingsStore _settings;
    private readonly CountdownLayout _layout;
    private readonly ColorThemeID _theme;
    private readonly bool _embedded;
    /// <summary>
    /// _vm is the view model of the current run; _active is cleared by End so that restarts already
    /// queued on the dispatcher do nothing.
    /// </summary>
    private CountdownViewModel? _vm;
    private bool _active;

    public CountdownPreviewRun(SettingsStore settings, CountdownLayout layout, ColorThemeID theme, bool embedded)
    {
        _settings = settings;
        _layout = layout;
        _theme = theme;
        _embedded = embedded;
        // The handler is removed on Unloaded, so a preview taken out of the tree stops reacting to
        // settings changes.
        Loaded += (_, _) => { _settings.PropertyChanged += OnSettingsChanged; Begin(); };
        Unloaded += (_, _) => { _settings.PropertyChanged -= OnSettingsChanged; End(); };
    }

    /// <summary>
    /// The restart is queued, not run inline, and _active is checked again when it runs because End
    /// may happen in between.
    /// </summary>
    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Restart the preview whenever the countdown duration changes so it stays in sync.
        if (e.PropertyName == nameof(SettingsStore.CountdownSeconds) && _active)
            Dispatcher.BeginInvoke(() => { if (_active) Begin(); });
    }

    private void Begin()
    {
        // End stops and drops any previous run first. It also clears _active, which is why the
        // next line sets it again.
        End();
        _active = true;
        var now = DateTime.Now;
        // Keeps the sample between 3 and 300 seconds: 600 becomes 300, 1 becomes 3, and 60 stays
        // 60.
        int seconds = Math.Clamp(_settings.CountdownSeconds, 3, 300);
        // The sample meeting starts `seconds` from now and lasts 1800 seconds after that. The
        // optional fields are null or false, and the status is Accepted.
        var meeting = new Meeting("valdemex.preview", "valdemex.preview", "Sample Meeting",
            now.AddSeconds(seconds), now.AddSeconds(seconds + 1800),
            null, null, null, false, null, ParticipationStatus.Accepted);
        var vm = new CountdownViewModel(meeting, seconds, CountdownKind.Meeting);
        // Completion loops the preview. The ReferenceEquals check stops a view model that has
        // already been replaced, for example by a settings restart, from starting a second loop.
        vm.OnComplete = () => Dispatcher.BeginInvoke(() => { if (_active && ReferenceEquals(_vm, vm)) Begin(); });
        _vm = vm;
        Content = new CountdownScreenControl(vm, _settings, _layout, _theme, _embedded);
        vm.Start();
    }

    private void End()
    {
        // Cleared before stopping, so callbacks queued by the old view model see an inactive
        // preview.
        _active = false;
        _vm?.Stop();
        _vm = null;
        Content = null;
    }
}

/// <summary>
/// A plain always-playing countdown preview — the layout plays on loop, scaled down to fit, and
/// restarts itself when it reaches "now".
/// </summary>
public sealed class AnimatedCountdownPreview : UserControl
{
    /// <summary>
    /// Both properties default to Ring and the Valdemex theme. They share OnChanged, so changing
    /// either one rebuilds the whole preview.
    /// </summary>
    public static readonly DependencyProperty PreviewLayoutProperty =
        DependencyProperty.Register(nameof(PreviewLayout), typeof(CountdownLayout), typeof(AnimatedCountdownPreview),
            new PropertyMetadata(CountdownLayout.Ring, OnChanged));
    public static readonly DependencyProperty PreviewThemeProperty =
        DependencyProperty.Register(nameof(PreviewTheme), typeof(ColorThemeID), typeof(AnimatedCountdownPreview),
            new PropertyMetadata(ColorThemeID.Valdemex, OnChanged));

    public CountdownLayout PreviewLayout { get => (CountdownLayout)GetValue(PreviewLayoutProperty); set => SetValue(PreviewLayoutProperty, value); }
    public ColorThemeID PreviewTheme { get => (ColorThemeID)GetValue(PreviewThemeProperty); set => SetValue(PreviewThemeProperty, value); }

    public AnimatedCountdownPreview()
    {
        // Clipping keeps the scaled content inside the control. Disabling hit testing makes the
        // preview ignore the mouse.
        ClipToBounds = true;
        IsHitTestVisible = false;
        // Builds at once with the default values. Each later property change builds again.
        Rebuild();
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((AnimatedCountdownPreview)d).Rebuild();

    /// <summary>
    /// Replacing Content takes the old run out of the tree, so its Unloaded handler stops it before
    /// the new one plays.
    /// </summary>
    private void Rebuild()
    {
        var s = App.Settings;
        // Without settings there is nothing to play, so the preview stays empty.
        if (s is null) { Content = null; return; }
        // The run is laid out at a fixed 1440×900 and the Viewbox scales it uniformly. In a
        // 288×180 slot the scale is 0.2.
        var run = new CountdownPreviewRun(s, PreviewLayout, PreviewTheme, true) { Width = 1440, Height = 900 };
        var viewbox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both };
        viewbox.Child = run;
        Content = viewbox;
        // Fade the preview in.
        viewbox.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3))
                { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }
}

/// <summary>
/// The countdown as a tiny card — a ring, the time, and a click to bring the full-screen
/// countdown back.
/// </summary>
public sealed class CountdownMiniControl : UserControl
{
    /// <summary>
    /// 264 for the card plus the 14 margin on each side gives 292.
    /// </summary>
    public const double WindowWidth = 292;
    public const double WindowHeight = 164;

    private readonly CountdownViewModel _vm;
    private readonly ColorThemeID _theme;
    /// <summary>
    /// Read once. The digit font size chosen from it does not change later.
    /// </summary>
    private readonly bool _useMinutes;
    private readonly MiniRing _ring;
    private readonly DefaultTrackedText _digits;
    private readonly DefaultTrackedText _eyebrow;
    private readonly IndigoScreenButton _join;
    private readonly Border _card;
    /// <summary>
    /// Guards against a second subscription if Loaded fires again without Unloaded.
    /// </summary>
    private bool _attached;

    public CountdownMiniControl(CountdownViewModel vm, SettingsStore settings)
    {
        _vm = vm;
        _useMinutes = vm.UsesMinutes;
        // The theme comes from the current layout setting and is fixed for the life of the
        // control. The first palette uses the remaining time at construction.
        _theme = settings.ColorThemeFor(settings.CountdownLayout);
        var palette = _theme.Palette(vm.Remaining);

        _ring = new MiniRing(palette.Accent) { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Center };

        _digits = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Display(FontWeights.ExtraBold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.ExtraBold),
            FontSize = _useMinutes ? 13 : 16,
            Foreground = IndigoTheme.Fixed.TextBrush,
            MonospaceDigits = true,
            Text = vm.ClockText,
        };

        // The ring and the digits share one 46×46 cell. The DownOnly Viewbox with MaxWidth 32
        // shrinks long clock text to fit inside the ring but never enlarges it.
        var ringStack = new Grid { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Center };
        ringStack.Children.Add(_ring);
        ringStack.Children.Add(new Viewbox
        {
            Child = _digits,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        _eyebrow = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Ui(FontWeights.Bold),
            FontWeight = IndigoTheme.UiWeight(FontWeights.Bold),
            FontSize = 8, Tracking = 1.5,
            Foreground = palette.MintBrush,
            Text = "MEETING STARTING",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var titleText = new TextBlock
        {
            FontFamily = IndigoTheme.Display(FontWeights.Bold),
            FontWeight = IndigoTheme.DisplayWeight(FontWeights.Bold),
            FontSize = 14,
            Foreground = IndigoTheme.Fixed.TextBrush,
            Text = vm.Meeting.Title,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var expand = new TextBlock
        {
            FontFamily = IndigoTheme.Ui(FontWeights.Normal),
            FontWeight = IndigoTheme.UiWeight(FontWeights.Normal),
            FontSize = 9,
            Foreground = IndigoTheme.Fixed.MutedBrush,
            Text = "Click to expand",
            Margin = new Thickness(0, 2, 0, 0),
        };
        var textStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(_eyebrow);
        textStack.Children.Add(titleText);
        textStack.Children.Add(expand);

        // The transparent background makes the whole row clickable, including the gaps between the
        // ring and the text.
        var top = new Grid { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                             ToolTip = "Click to bring the full-screen countdown back." };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ringStack.Margin = new Thickness(13, 0, 0, 0);
        Grid.SetColumn(ringStack, 0);
        Grid.SetColumn(textStack, 1);
        top.Children.Add(ringStack);
        top.Children.Add(textStack);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // Join is disabled when the meeting has no MeetingUrl.
        _join = new IndigoScreenButton("Join now", IndigoScreenButtonKind.Primary, palette, true, 90)
        {
            IsEnabled = vm.Meeting.MeetingUrl is not null,
            ToolTip = "Open the meeting link now and dismiss this countdown.",
        };
        _join.Click += (_, _) => _vm.JoinNow();
        var decline = new IndigoScreenButton("Decline", IndigoScreenButtonKind.Secondary, palette, true, 90)
        {
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Skip this meeting and dismiss the countdown.",
        };
        decline.Click += (_, _) => _vm.Cancel();
        buttons.Children.Add(_join);
        buttons.Children.Add(decline);

        var card = new StackPanel { Orientation = Orientation.Vertical };
        card.Children.Add(top);
        card.Children.Add(buttons);

        _card = new Border
        {
            Width = 264,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(15, 13, 15, 13),
            Background = IndigoTheme.Fixed.SurfaceBrush,
            BorderBrush = IndigoTheme.Fixed.LineBrush,
            BorderThickness = new Thickness(1),
            Child = card,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Opacity = 0.55,
                BlurRadius = 14, ShadowDepth = 4, Direction = 270,
            },
        };
        _card.MouseEnter += (_, _) => _card.BorderBrush = IndigoTheme.Fixed.MutedBrush;
        _card.MouseLeave += (_, _) => _card.BorderBrush = IndigoTheme.Fixed.LineBrush;
        // Restores on release. Marking the event handled keeps it from bubbling further.
        top.MouseLeftButtonUp += (_, e) => { e.Handled = true; _vm.Restore(); };

        var container = new Grid { Margin = new Thickness(14) };
        container.Children.Add(_card);
        Content = container;

        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    /// <summary>
    /// Sync on attach picks up anything that changed while the control was unloaded.
    /// </summary>
    private void Attach()
    {
        if (_attached) return;
        _attached = true;
        _vm.PropertyChanged += OnVm;
        Sync();
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _vm.PropertyChanged -= OnVm;
    }

    private void Sync()
    {
        // Refreshes the ring, the digits and the colors together. Only Attach calls it.
        _ring.Fraction = _vm.Fractional;
        _digits.Text = _vm.ClockText;
        ApplyThemeColors();
    }

    // Recolors the ring, label and Join button as the meeting approaches — Colors theme only.
    private void ApplyThemeColors()
    {
        // Only the Colors theme recolors as time passes. Every other theme keeps the palette
        // chosen at construction.
        if (_theme != ColorThemeID.Colors) return;
        var palette = _theme.Palette(_vm.Remaining);
        _ring.Color = palette.Accent;
        _eyebrow.Foreground = palette.MintBrush;
        _join.Palette = palette;
    }

    private void OnVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A Fractional change moves only the ring. A Remaining or ClockText change updates the
        // digits and the colors.
        if (e.PropertyName == nameof(CountdownViewModel.Fractional)) _ring.Fraction = _vm.Fractional;
        if (e.PropertyName is nameof(CountdownViewModel.Remaining) or nameof(CountdownViewModel.ClockText))
        {
            _digits.Text = _vm.ClockText;
            ApplyThemeColors();
        }
    }

    /// <summary>
    /// Draws a grey track circle and a clockwise arc that starts at 12 o'clock and covers Fraction
    /// of the circle.
    /// </summary>
    private sealed class MiniRing : FrameworkElement
    {
        private Color _color;
        private double _fraction = 1;
        public MiniRing(Color color) { _color = color; IsHitTestVisible = false; }
        public Color Color { get => _color; set { _color = value; InvalidateVisual(); } }
        public double Fraction { get => _fraction; set { _fraction = value; InvalidateVisual(); } }
        protected override void OnRender(DrawingContext dc)
        {
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            // 23 is half of the 46×46 size the card gives the ring.
            double r = 23;
            var track = new Pen(IndigoTheme.Fixed.LineBrush, 4);
            dc.DrawEllipse(null, track, c, r, r);
            // Fraction is clamped to 0..1. Below 0.0001 only the track is drawn. At 0.9999 or more
            // a full ellipse is drawn, because an arc whose start and end meet would draw nothing.
            double f = Math.Max(0, Math.Min(1, _fraction));
            if (f <= 0.0001) return;
            var pen = new Pen(new SolidColorBrush(_color), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            if (f >= 0.9999) { dc.DrawEllipse(null, pen, c, r, r); return; }
            // Angles start at -90°, the top. At f = 0.25 the angle is 0°, so the end point is (c.X
            // + r, c.Y), the right side. At f = 0.75 it is 180°, the left side.
            double endAngle = (-90 + 360 * f) * Math.PI / 180.0;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                // The large-arc flag is set when f > 0.5, so sweeps past half a circle take the
                // long way round.
                ctx.ArcTo(new Point(c.X + r * Math.Cos(endAngle), c.Y + r * Math.Sin(endAngle)),
                          new Size(r, r), 0, f > 0.5, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
    }
}

/// <summary>
/// Opens a borderless sample countdown window for a layout/theme as a full-screen preview.
/// Closed by Esc or a click anywhere.
/// </summary>
public static class CountdownPreviewController
{
    /// <summary>
    /// There is one preview window and one Escape hook at a time. A non-null _window means a
    /// preview is open.
    /// </summary>
    private static OverlayPanel? _window;
    private static EscapeKeyHook? _escape;

    public static void ShowFullScreenPreview(SettingsStore s, CountdownLayout layout, ColorThemeID theme)
    {
        // A second request activates the existing window instead of opening another. Activate can
        // throw while that window is closing, and this is ignored.
        if (_window is not null)
        {
            try { _window.Activate(); } catch { /* mid-close */ }
            return;
        }

        // Uses the focused screen's pixel bounds and DPI. If there is none, it falls back to the
        // primary screen size at the origin.
        var screen = ScreenService.Focused(ScreenService.All());
        var window = new OverlayPanel(false, false);
        if (screen is not null)
        {
            window.Place(screen.BoundsPx, ScreenService.DpiScaleFor(screen));
        }
        else
        {
            window.Left = 0;
            window.Top = 0;
            window.Width = SystemParameters.PrimaryScreenWidth;
            window.Height = SystemParameters.PrimaryScreenHeight;
        }

        var content = new Grid();
        content.Children.Add(new CountdownPreviewRun(s, layout, theme, false));
        // Footer note.
        var footer = new DefaultTrackedText
        {
            FontFamily = IndigoTheme.Ui(FontWeights.SemiBold), FontWeight = IndigoTheme.UiWeight(FontWeights.SemiBold),
            FontSize = 12, Tracking = 1.6, Foreground = IndigoTheme.Fixed.MutedBrush,
            Text = "PREVIEW — PRESS ESC OR CLICK ANYWHERE TO CLOSE",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 0, 0),
        };
        content.Children.Add(footer);
        // Transparent catch-all on top so a click anywhere closes the preview, on the release so it
        // does not land on the window beneath.
        var closeLayer = new Border { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Arrow };
        // The close layer is added last, so it sits above the run and the footer and catches every
        // left or right click.
        closeLayer.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        closeLayer.MouseRightButtonUp += (_, e) => { e.Handled = true; Close(); };
        content.Children.Add(closeLayer);
        window.Content = content;

        window.EscapePressed += Close;
        // This handler also runs when the window closes by some other route. It clears _window
        // only if that field still refers to this window, and it always releases the hook.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, window)) _window = null;
            _escape?.Dispose();
            _escape = null;
        };
        // The preview window isn't the desktop layer, so background blur is allowed here.
        if (layout == CountdownLayout.Unloading)
            window.SourceInitialized += (_, _) => WindowBlur.Enable(window);

        // Set before Show, so a call made while the window is showing finds it and only activates
        // it.
        _window = window;
        window.Show();
        // Activate the overlay and grab keyboard focus so Escape can close it.
        window.Activate();
        // Turning Topmost off and on again after Show reapplies the topmost placement to the newly
        // shown window.
        window.Topmost = false;
        window.Topmost = true;
        window.Focus();
        System.Windows.Input.Keyboard.Focus(window);
        // A low-level hook as a backstop: caught even if keyboard focus is lost on an
        // activation-shy overlay window.
        _escape?.Dispose();
        // Any earlier hook is disposed just above, so only one Escape hook calls Close at a time.
        _escape = new EscapeKeyHook(Close);
    }

    private static void Close()
    {
        // _window is cleared before closing, so Escape, the hook and clicks arriving together
        // close the window only once. Errors from a window that is already closing are ignored.
        var window = _window;
        _window = null;
        if (window is null) return;
        try { window.Close(); } catch { /* already closing */ }
    }
}
