/*
 * Provides two WPF controls: a logo tile that layers a bell shape over a tilted rounded square,
 * and an hour/minute time picker. The tile decodes the bell bitmap once into static state shared
 * by every instance. It uses that bitmap as an opacity mask over a solid rectangle, so the bell
 * takes the brush colour. If loading fails, the rectangle shows as a plain filled square. The
 * picker builds its dropdowns from the current culture and keeps a DateTime truncated to the
 * minute. It raises ValueChanged only for selections, not when Value is assigned in code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>
/// ValdemexLogoTile - the Valdemex logomark: a rotated rounded square with the bell
/// drawn on top through the bell artwork used as an OpacityMask.
/// </summary>
public sealed class ValdemexLogoTile : Grid
{
    public enum Surface { Panel, IndigoBanner }
    private static BitmapImage? _bell;
    /// <summary>
    /// Set before the first load attempt, so the resource is tried once per process; after a
    /// failure _bell stays null and is never retried.
    /// </summary>
    private static bool _bellTried;

    /// <summary>
    /// Returns the frozen bitmap so one instance can be shared by every tile, or null when the
    /// resource cannot be loaded.
    /// </summary>
    public static BitmapImage? Bell
    {
        get
        {
            if (_bellTried) return _bell;
            _bellTried = true;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(
                    "pack://application:,,,/Resources/Icons/valdemex-bell-indigo-1024.png",
                    UriKind.Absolute);
                // Setting only the width makes the decoder scale the height to keep the aspect
                // ratio, and limits memory to a 512-pixel-wide image.
                bmp.DecodePixelWidth = 512;
                // OnLoad reads the whole image during EndInit, so load errors are thrown inside
                // this try rather than later at render time.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _bell = bmp;
            }
            catch { _bell = null; }
            return _bell;
        }
    }

    /// <param name="size">Device-independent width/height.</param>
    /// <param name="cornerRadius">Tile radius; default proportional to size.</param>
    /// <param name="bellSize">Bell width; default proportional to size.</param>
    /// <param name="rotation">Tile tilt in degrees, negative = counterclockwise.
    /// Pass 0 for a flat tile.</param>
    /// <param name="shadow">Optional drop shadow as
    /// (color, blur, offsetY).</param>
    public ValdemexLogoTile(double size = 32, double? cornerRadius = null, double? bellSize = null,
                           double rotation = -8,
                           (Color color, double blur, double offsetY)? shadow = null,
                           Surface surface = Surface.Panel)
    {
        Width = size;
        Height = size;
        UseLayoutRounding = false;
        // Defaults scale with size: at size 32 the bell is 20 and the corner radius 11, and at
        // size 64 they are 40 and 22.
        double bell = bellSize ?? size * 20 / 32;
        // IndigoBanner uses the fixed paper and indigo brushes, while Panel follows the theme's
        // logo brushes.
        var background = surface == Surface.IndigoBanner
            ? IndigoTheme.Fixed.PaperBrush
            : IndigoTheme.LogoTileBrush;
        var bellBrush = surface == Surface.IndigoBanner
            ? IndigoTheme.Fixed.IndigoBrush
            : IndigoTheme.LogoBellBrush;

        // Rotation pivots on the tile centre, and RenderTransform does not affect layout, so a
        // tilted tile's corners can extend past the Width/Height box.
        var tile = new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(cornerRadius ?? size * 11 / 32),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(rotation),
        };
        // The tuple's alpha becomes the effect Opacity and the blur is doubled. Positive offsetY
        // casts the shadow straight down (Direction 270) and negative casts it up (90), with depth
        // as the absolute value. For example, offsetY -4 gives Direction 90 and depth 4.
        if (shadow is { } sh)
        {
            tile.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(sh.color.R, sh.color.G, sh.color.B),
                Opacity = sh.color.A / 255.0,
                BlurRadius = sh.blur * 2,
                ShadowDepth = Math.Abs(sh.offsetY),
                Direction = sh.offsetY >= 0 ? 270 : 90,
            };
        }
        Children.Add(tile);

        // The Grid centres this rectangle over the tile, and it is not rotated, so the bell stays
        // upright on a tilted tile.
        var art = new Rectangle
        {
            Fill = bellBrush,
            Width = bell,
            Height = bell,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bellImage = Bell;
        if (bellImage is not null)
        {
            var mask = new ImageBrush(bellImage) { Stretch = Stretch.Uniform };
            mask.Freeze();
            art.OpacityMask = mask;
        }
        // Requests high-quality resampling when the 512-pixel mask is scaled down to the bell
        // size.
        RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
        Children.Add(art);
    }
}

/// <summary>
/// Time-of-day picker: 12/24-hour dropdowns (hour + minute [+ AM/PM]).
/// `ValueChanged` fires when any part changes; set `Value` to reload.
/// </summary>
public sealed class TimeOfDayPicker : UserControl
{
    /// <summary>
    /// Raised after a dropdown selection rebuilds Value; assigning Value never raises it because
    /// selection events are suppressed.
    /// </summary>
    public event EventHandler? ValueChanged;

    /// <summary>
    /// Starts at the current local time.
    /// </summary>
    public TimeOfDayPicker() : this(DateTime.Now) { }
    private readonly ComboBox _hour = new();
    private readonly ComboBox? _ampm;
    private readonly ComboBox _minute = new();
    /// <summary>
    /// Holds the date and Kind from the last assignment; selections only replace its hour and
    /// minute.
    /// </summary>
    private DateTime _value;
    private readonly bool _is12h;
    /// <summary>
    /// True while Value pushes indexes into the dropdowns, so OnChanged ignores the resulting
    /// SelectionChanged events.
    /// </summary>
    private bool _suppress;

    public TimeOfDayPicker(DateTime initial)
    {
        var fmt = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        // A 12-hour layout is used only when the short time pattern contains 't' (for example
        // "h:mm tt") and both designators are non-empty; otherwise the 24-hour layout is used.
        _is12h = fmt.ShortTimePattern.Contains('t') &&
                 !string.IsNullOrEmpty(fmt.AMDesignator) && !string.IsNullOrEmpty(fmt.PMDesignator);

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (_is12h)
        {
            // In 12-hour mode, items "1" to "12" sit at indexes 0 to 11, so index equals hour
            // minus one. In 24-hour mode, index equals the hour.
            for (int h = 1; h <= 12; h++) _hour.Items.Add(h.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            for (int h = 0; h < 24; h++) _hour.Items.Add(h.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The minute index equals the minute value.
        for (int m = 0; m < 60; m++) _minute.Items.Add(m.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        _hour.Width = 66; _minute.Width = 66;
        _hour.Padding = new Thickness(10, 5, 26, 5); _minute.Padding = new Thickness(10, 5, 26, 5);
        _hour.MaxDropDownHeight = 220; _minute.MaxDropDownHeight = 220;
        _hour.ToolTip = "Hour"; _minute.ToolTip = "Minute";

        panel.Children.Add(_hour);
        panel.Children.Add(new TextBlock
        {
            Text = ":", Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
        });
        panel.Children.Add(_minute);

        if (_is12h)
        {
            _ampm = new ComboBox { Width = 82, Padding = new Thickness(10, 5, 26, 5), Margin = new Thickness(6, 0, 0, 0), ToolTip = "AM / PM" };
            _ampm.Items.Add(fmt.AMDesignator);
            _ampm.Items.Add(fmt.PMDesignator);
            panel.Children.Add(_ampm);
            _ampm.SelectionChanged += OnChanged;
        }
        _hour.SelectionChanged += OnChanged;
        _minute.SelectionChanged += OnChanged;

        Content = panel;
        // Goes through the property so the initial indexes are selected with events suppressed.
        Value = initial;
    }

    public DateTime Value
    {
        get => _value;
        set
        {
            // Drops seconds and fractions while keeping the date and Kind.
            _value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Kind);
            _suppress = true;
            try
            {
                if (_is12h)
                {
                    // Maps 24-hour to 12-hour form. Hour 0 becomes 12 AM (index 11, AM/PM 0). Hour
                    // 12 becomes 12 PM. Hour 13 becomes 1 PM (index 0, AM/PM 1).
                    int hour12 = _value.Hour % 12 == 0 ? 12 : _value.Hour % 12;
                    _hour.SelectedIndex = hour12 - 1;
                    if (_ampm is not null) _ampm.SelectedIndex = _value.Hour >= 12 ? 1 : 0;
                }
                else _hour.SelectedIndex = _value.Hour;
                _minute.SelectedIndex = _value.Minute;
            }
            finally { _suppress = false; }
        }
    }

    private void OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        // Skipped while either dropdown has no selection, since the hour or minute would be -1.
        if (_hour.SelectedIndex < 0 || _minute.SelectedIndex < 0) return;
        int hour;
        if (_is12h)
        {
            int h = _hour.SelectedIndex + 1; // 1..12
            // False when the AM/PM box is absent or unselected, so the time then defaults to AM.
            bool pm = _ampm?.SelectedIndex == 1;
            // Inverse of the setter's mapping: 12 AM gives 0, 12 PM gives 12, and 1 PM gives 13.
            hour = (h % 12) + (pm ? 12 : 0);
        }
        else hour = _hour.SelectedIndex;
        _value = new DateTime(_value.Year, _value.Month, _value.Day, hour, _minute.SelectedIndex, 0, _value.Kind);
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
