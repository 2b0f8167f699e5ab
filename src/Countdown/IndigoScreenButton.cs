using Valdemex.Controls;
using Valdemex.Theme;

namespace Valdemex.Countdown;

/// <summary>
/// The countdown and reminder screens' buttons: a brand pill in the screen's palette, the
/// primary one filled and the secondary one outlined.
/// </summary>
internal sealed class IndigoScreenButton : BrandPill
{
    public IndigoScreenButton(string text, IndigoScreenButtonKind kind, BrandPalette palette, bool compact = false, double minWidth = 0)
    {
        Content = text;
        Kind = kind == IndigoScreenButtonKind.Primary ? BrandPillKind.Primary : BrandPillKind.Outline;
        Palette = palette;
        Compact = compact;
        MinWidth = minWidth;
    }
}
