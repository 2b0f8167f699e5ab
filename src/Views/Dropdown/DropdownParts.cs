using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valdemex.Controls;

namespace Valdemex.Views.Dropdown;

/// <summary>The dropdown's flat buttons and glyphs, built on SleepUi's flat button.</summary>
public static class DropdownParts
{
    /// <summary>
    /// A flat button. Content stretches to the button's width unless <paramref name="center"/>
    /// centres it (a bare glyph in a wide cell); a hover brush replaces the fill while the pointer
    /// is over the button. Its Click is handled there, so a flat button inside another one does
    /// only its own job.
    /// </summary>
    public static Button Flat(UIElement content, string accessibleName, string? tooltip = null, double cornerRadius = 0,
        Brush? background = null, Brush? hoverBackground = null, Action? onClick = null, Brush? border = null,
        double borderThickness = 0, Thickness? padding = null, bool center = false)
    {
        var b = SleepUi.FlatButton(content, accessibleName, background, cornerRadius, padding, border, borderThickness, false);
        if (tooltip != null) b.ToolTip = tooltip;
        if (center) b.HorizontalContentAlignment = HorizontalAlignment.Center;
        if (hoverBackground != null)
        {
            var rest = b.Background;
            b.MouseEnter += (_, _) => b.Background = hoverBackground;
            b.MouseLeave += (_, _) => b.Background = rest;
        }
        if (onClick != null) b.Click += (_, e) => { e.Handled = true; onClick(); };
        return b;
    }

    /// <summary>An icon-font glyph (Segoe Fluent Icons, MDL2 as the fallback).</summary>
    public static TextBlock Glyph(string glyph, double size, Brush fg) => new()
    {
        Text = glyph, FontFamily = SleepUi.GlyphFont, FontSize = size, Foreground = fg,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A solid brush moved toward white by <paramref name="amount"/> (0..1); any other
    /// brush is returned as it is.</summary>
    public static Brush Lighten(Brush brush, double amount)
    {
        if (brush is not SolidColorBrush solid) return brush;
        var c = solid.Color;
        byte Up(byte v) => (byte)(v + (255 - v) * amount);
        return new SolidColorBrush(Color.FromArgb(c.A, Up(c.R), Up(c.G), Up(c.B)));
    }

    /// <summary>The flat template has no disabled look, so a disabled button is dimmed.</summary>
    public static void SetEnabled(Button button, bool enabled)
    {
        button.IsEnabled = enabled;
        button.Opacity = enabled ? 1 : 0.4;
    }
}
