/*
 * Lays out and draws text one character at a time. Each character's advance is measured once with
 * FormattedText and cached, and Tracking is added between characters. With MonospaceDigits, every
 * digit takes the widest digit's advance and is centered within it. MeasureOverride calls Build:
 * greedy word wrap on spaces, lines beyond MaxLines merged into the last, then an ellipsis on an
 * overflowing last line. OnRender draws each line, centered in the rendered width. Font changes
 * clear the measurement caches; the other settings only invalidate measure and render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// Deterministic text: per-glyph letter-spacing, an optional equal advance for digits,
/// and safe wrapping with an ellipsis on the last allowed line.
/// </summary>
internal sealed class DefaultTrackedText : FrameworkElement
{
    private string _text = "";
    private double _tracking;
    private FontFamily _fontFamily = new("Segoe UI");
    private FontWeight _fontWeight = FontWeights.Normal;
    private double _fontSize = 14;
    private Brush _foreground = Brushes.White;
    private double _lineSpacing;
    private int _maxLines;
    private bool _wrap;
    private bool _monoDigits;

    /// <summary>
    /// Advance per character, valid only for the current font family, weight and size. ResetCache
    /// clears it.
    /// </summary>
    private readonly Dictionary<char, double> _adv = new();
    /// <summary>
    /// -1 marks "not yet computed", since real advances and heights are never negative.
    /// </summary>
    private double _digitAdv = -1;
    private double _lineHeight = -1;
    /// <summary>
    /// Filled by Build during measure and read by OnRender, so drawing reflects the last measure
    /// pass.
    /// </summary>
    private readonly List<Line> _lines = new();

    public DefaultTrackedText()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
    }

    public string Text
    {
        get => _text;
        // Null is stored as an empty string.
        set { if (_text != value) { _text = value ?? ""; InvalidateMeasure(); InvalidateVisual(); } }
    }

    public FontFamily FontFamily { get => _fontFamily; set { _fontFamily = value; ResetCache(); } }
    public FontWeight FontWeight { get => _fontWeight; set { _fontWeight = value; ResetCache(); } }
    public double FontSize { get => _fontSize; set { _fontSize = value; ResetCache(); } }
    public Brush Foreground { get => _foreground; set { _foreground = value; InvalidateVisual(); } }
    public double Tracking { get => _tracking; set { _tracking = value; InvalidateMeasure(); InvalidateVisual(); } }
    public double LineSpacing { get => _lineSpacing; set { _lineSpacing = value; InvalidateMeasure(); InvalidateVisual(); } }
    public int MaxLines { get => _maxLines; set { _maxLines = value; InvalidateMeasure(); InvalidateVisual(); } }
    public bool Wrap { get => _wrap; set { _wrap = value; InvalidateMeasure(); InvalidateVisual(); } }
    public bool MonospaceDigits { get => _monoDigits; set { _monoDigits = value; InvalidateMeasure(); InvalidateVisual(); } }

    private void ResetCache()
    {
        _adv.Clear();
        _digitAdv = -1;
        _lineHeight = -1;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private double PixelsPerDip
    {
        get
        {
            // Falls back to 1.0 if the DPI lookup throws.
            try { return VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { return 1.0; }
        }
    }

    private Typeface Face => new(_fontFamily, FontStyles.Normal, _fontWeight, FontStretches.Normal);

    private FormattedText Make(string s, Brush brush) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, _fontSize, brush, PixelsPerDip);

    private double CharAdv(char c)
    {
        if (_adv.TryGetValue(c, out var v)) return v;
        // Uses the width including trailing whitespace so a space gets a nonzero advance. The
        // brush doesn't affect the measurement.
        v = Make(c.ToString(), Brushes.Black).WidthIncludingTrailingWhitespace;
        _adv[c] = v;
        return v;
    }

    private double DigitAdv()
    {
        if (_digitAdv >= 0) return _digitAdv;
        double max = 0;
        for (char c = '0'; c <= '9'; c++) max = Math.Max(max, CharAdv(c));
        _digitAdv = max;
        return max;
    }

    private double LineHeight()
    {
        if (_lineHeight >= 0) return _lineHeight;
        // The fixed sample "Hg" gives every line the same height, whatever its characters.
        _lineHeight = Make("Hg", Brushes.Black).Height;
        return _lineHeight;
    }

    private double Adv(char c) => _monoDigits && c >= '0' && c <= '9' ? DigitAdv() : CharAdv(c);

    private double WidthOf(string s)
    {
        if (s.Length == 0) return 0;
        double w = 0;
        // Tracking only goes between characters: advances 10 and 10 with tracking 2 give 10 + 2 +
        // 10 + 2 − 2 = 22.
        foreach (char c in s) w += Adv(c) + _tracking;
        return w - _tracking;
    }

    private void Build(double maxWidth)
    {
        _lines.Clear();
        // Splits on single spaces. Repeated spaces become empty words, which keep those spaces
        // when the words are rejoined.
        var words = _text.Split(' ');
        var line = "";
        var built = new List<string>();
        foreach (var word in words)
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            // Breaks only after a non-empty line, so a single word wider than maxWidth keeps a
            // line to itself. With Wrap off, or an infinite width, everything stays on one line.
            if (_wrap && line.Length > 0 && WidthOf(candidate) > maxWidth)
            {
                built.Add(line);
                line = word;
            }
            else
            {
                line = candidate;
            }
        }
        built.Add(line);

        // For MaxLines 2 and lines [a, b, c], the result is [a, "b c"].
        if (_maxLines > 0 && built.Count > _maxLines)
        {
            // truncate to maxLines, merging remainder into the last
            var rem = string.Join(" ", built.Skip(_maxLines - 1));
            built = built.Take(_maxLines - 1).ToList();
            built.Add(rem);
        }

        // The ellipsis applies only when MaxLines is set and Wrap is on.
        if (_maxLines > 0 && _wrap && built.Count > 0)
        {
            // Shorten an overflowing last line and end it with an ellipsis.
            var last = built[^1];
            if (WidthOf(last) > maxWidth)
            {
                // Drops trailing characters until the text plus "…" fits or one character is left.
                // TrimEnd removes a space left before the ellipsis.
                while (last.Length > 1 && WidthOf(last + "…") > maxWidth)
                    last = last[..^1];
                built[^1] = last.TrimEnd() + "…";
            }
        }

        foreach (var text in built)
        {
            var row = new Line();
            double x = 0;
            foreach (char c in text)
            {
                double advance = Adv(c);
                // Keeps each glyph's x offset, digit flag and advance, so OnRender can center
                // narrower digits.
                row.Glyphs.Add((c.ToString(), x, c >= '0' && c <= '9', advance));
                x += advance + _tracking;
            }
            // Removes the tracking added after the last character. An empty line has width 0.
            row.Width = Math.Max(0, x - (text.Length > 0 ? _tracking : 0));
            _lines.Add(row);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unconstrained width builds single lines.
        Build(availableSize.Width);
        // Width is the widest line. Height is line count × line height plus LineSpacing between
        // lines, and both are rounded up.
        double w = _lines.Count == 0 ? 0 : _lines.Max(l => l.Width);
        double h = _lines.Count * LineHeight() + Math.Max(0, _lines.Count - 1) * _lineSpacing;
        return new Size(Math.Ceiling(w), Math.Ceiling(h));
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_lines.Count == 0) return;
        double lh = LineHeight();
        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            double y = i * (lh + _lineSpacing);
            // Each line is centered in the rendered width, which can be larger than the measured
            // width.
            double x0 = (RenderSize.Width - line.Width) / 2;
            foreach (var g in line.Glyphs)
            {
                // Spaces are not drawn but still take up their advance.
                if (g.Ch == " ") continue;
                var ft = Make(g.Ch, _foreground);
                double xo = 0;
                if (_monoDigits && g.Digit)
                    xo = (g.Adv - CharAdv(g.Ch[0])) / 2; // center within the equal-digit advance
                dc.DrawText(ft, new Point(x0 + g.X + xo, y));
            }
        }
    }

    private sealed class Line
    {
        public double Width;
        public readonly List<(string Ch, double X, bool Digit, double Adv)> Glyphs = new();
    }
}
