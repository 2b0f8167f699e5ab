using System.Windows;
using System.Windows.Media;

namespace Valdemex.Theme;

/// <summary>
/// One colour theme's palette: the colours the countdown, reminder and pill renderers read, and
/// frozen brushes built from them. Colours are given as 0xRRGGBB.
/// </summary>
public sealed class BrandPalette
{
    // The house colour and the five single themes ColorThemeID maps to.
    public static readonly BrandPalette Valdemex = new(
        lift: 0x23255A, ink: 0x16171F, wash: 0x2E31A6, accent: 0x4549E0,
        light: 0xA9ABFF, deep: 0x2E31A6, deeper: 0x1B1D66, muted: 0xA8A8B8, mint: 0xF3F2EE);
    public static readonly BrandPalette Violet = new(
        lift: 0x2C2D52, ink: 0x16171F, wash: 0x7071AE, accent: 0xA9ABFF,
        light: 0xD4D5FF, deep: 0x5456A0, deeper: 0x33346B, muted: 0xA8A8B8, mint: 0xF3F2EE);
    public static readonly BrandPalette LightGreen = new(
        lift: 0x1F332C, ink: 0x141A19, wash: 0x4F8A70, accent: 0x9FCFB8,
        light: 0xCDE7DA, deep: 0x4F8A70, deeper: 0x2D5444, muted: 0xA8B8B0, mint: 0xF3F2EE);
    public static readonly BrandPalette Yellow = new(
        lift: 0x33291B, ink: 0x1A1712, wash: 0x9A7346, accent: 0xE8C49A,
        light: 0xF5D7B5, deep: 0x9A7346, deeper: 0x5C4428, muted: 0xB8B0A0, mint: 0xF3F2EE);
    public static readonly BrandPalette Blue = new(
        lift: 0x2A2933, ink: 0x16161B, wash: 0x6A6880, accent: 0xB8B6C8,
        light: 0xE2E0D8, deep: 0x6A6880, deeper: 0x3E3D4D, muted: 0xA8A8B8, mint: 0xF3F2EE);
    public static readonly BrandPalette Paper = new(
        lift: 0x2A2B38, ink: 0x16171F, wash: 0x5F6070, accent: 0xF1EFE8,
        light: 0xFFFFFF, deep: 0x5F6070, deeper: 0x33354A, muted: 0xA8A8B8, mint: 0xF1EFE8);

    public Color Ink { get; }     // the screen's base
    public Color Lift { get; }    // the top of the background gradient
    public Color Wash { get; }
    public Color Accent { get; }
    public Color Light { get; }
    public Color Deep { get; }
    public Color Deeper { get; }
    public Color Muted { get; }
    public Color Mint { get; }

    public LinearGradientBrush BackgroundGradient { get; }
    public RadialGradientBrush DiscGradient { get; }
    public LinearGradientBrush PrimaryGradient { get; }
    public SolidColorBrush InkBrush { get; }
    public SolidColorBrush LightBrush { get; }
    public SolidColorBrush MintBrush { get; }
    public SolidColorBrush MutedBrush { get; }
    public SolidColorBrush AccentBrush { get; }
    /// <summary>Text on the accent: ink on a light accent, white on a dark one.</summary>
    public SolidColorBrush OnAccentBrush { get; }

    public BrandPalette(uint lift, uint ink, uint wash, uint accent, uint light, uint deep, uint deeper, uint muted, uint mint)
    {
        Lift = C(lift); Ink = C(ink); Wash = C(wash); Accent = C(accent); Light = C(light);
        Deep = C(deep); Deeper = C(deeper); Muted = C(muted); Mint = C(mint);

        BackgroundGradient = Freeze(new LinearGradientBrush(Lift, Ink, new Point(0.5, 0), new Point(0.5, 1)));
        DiscGradient = Freeze(new RadialGradientBrush(Accent, Wash));
        PrimaryGradient = Freeze(new LinearGradientBrush(Light, Accent, new Point(0.5, 0), new Point(0.5, 1)));
        InkBrush = B(Ink);
        LightBrush = B(Light);
        MintBrush = B(Mint);
        MutedBrush = B(Muted);
        AccentBrush = B(Accent);
        double luminance = (0.299 * Accent.R + 0.587 * Accent.G + 0.114 * Accent.B) / 255;
        OnAccentBrush = B(luminance > 0.6 ? Ink : Colors.White);
    }

    public static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static SolidColorBrush B(Color c) => Freeze(new SolidColorBrush(c));

    /// <summary>The colour with its alpha scaled by <paramref name="opacity"/> (0–1).</summary>
    public static Color WithOpacity(Color c, double opacity) =>
        Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);

    public static SolidColorBrush BrushWithOpacity(Color c, double opacity) => B(WithOpacity(c, opacity));

    private static T Freeze<T>(T brush) where T : Freezable { brush.Freeze(); return brush; }
}
