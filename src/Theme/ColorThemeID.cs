using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Media;
using Valdemex.Models;

namespace Valdemex.Theme;

/// <summary>
/// The selectable colour themes. <c>Valdemex</c> is the house colour; <c>Colors</c> cycles through
/// <see cref="ColorThemeIDExtensions.Singles"/>.
/// Persisted by name, so member names must stay stable across releases.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColorThemeID
{
    Valdemex,   // Indigo  - the house colour
    Violet,   // Lavender
    LightGreen, // Sage
    Yellow,   // Sand
    Blue,     // Stone
    Paper,    // Paper
    /// <summary>
    /// Colors maps to no palette of its own. Palette resolves it through Singles using a wrapped
    /// index, so -1 lands on the last entry (Paper) and 6 wraps back to Valdemex. Reordering Singles
    /// changes which palette each second shows.
    /// </summary>
    Colors,   // cycles through the single themes; Leader layout only
}

/// <summary>Display names + the per-colour palette, so the menu and <see cref="IndigoTheme"/> share one source of truth.</summary>
public static class ColorThemeIDExtensions
{
    /// <summary>The single themes (<c>Colors</c> excluded) — the rotation the cycle uses and the options shown for the non-Leader layouts.</summary>
    public static readonly ColorThemeID[] Singles =
    {
        ColorThemeID.Valdemex, ColorThemeID.Violet, ColorThemeID.LightGreen, ColorThemeID.Yellow, ColorThemeID.Blue,
        ColorThemeID.Paper,
    };

    /// <summary>
    /// The enum member names and the shown names differ (Valdemex shows as Indigo, Yellow as Sand),
    /// so menus should call this rather than ToString. The fallback arm covers values added to the
    /// enum without a name here.
    /// </summary>
    public static string DisplayName(this ColorThemeID id) => id switch
    {
        ColorThemeID.Valdemex    => "Indigo",
        ColorThemeID.Yellow    => "Sand",
        ColorThemeID.LightGreen => "Sage",
        ColorThemeID.Violet    => "Lavender",
        ColorThemeID.Blue      => "Stone",
        ColorThemeID.Paper     => "Paper",
        ColorThemeID.Colors    => "Colors",
        _ => id.ToString(),
    };

    /// <summary>The colour options to offer for a layout: the singles, plus the <c>Colors</c> cycle only for the Leader layout.</summary>
    public static ColorThemeID[] OptionsFor(CountdownLayout layout) =>
        layout == CountdownLayout.Leader ? Singles.Append(ColorThemeID.Colors).ToArray() : Singles;

    /// <summary>
    /// The full palette for this colour theme.
    /// For <see cref="ColorThemeID.Colors"/> it returns the palette of the <see cref="Singles"/> entry at
    /// <paramref name="second"/>, so the renderer can read the palette directly without knowing about <c>Colors</c>;
    /// out-of-range values wrap into the cycle.
    /// </summary>
    public static BrandPalette Palette(this ColorThemeID id, int second = 0) => id switch
    {
        ColorThemeID.Valdemex    => BrandPalette.Valdemex,
        ColorThemeID.Yellow    => BrandPalette.Yellow,
        ColorThemeID.LightGreen => BrandPalette.LightGreen,
        ColorThemeID.Violet    => BrandPalette.Violet,
        ColorThemeID.Blue      => BrandPalette.Blue,
        ColorThemeID.Paper     => BrandPalette.Paper,
        ColorThemeID.Colors    => Singles[((second % Singles.Length) + Singles.Length) % Singles.Length].Palette(),
        _ => BrandPalette.Valdemex,
    };
}
