using System;
using System.Windows;
using Valdemex.Models;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Valdemex.Theme;

/// <summary>
/// Brand colours, brushes and bundled typefaces. Most brushes here are aliases of the mutable
/// <see cref="IndigoTheme"/> brushes, so they follow a mode switch.
/// </summary>
public static class BrandTheme
{
    // ---------------------------------------------------------------- colour tokens

    /// <summary>The app-wide brand palette; Ink/Mint/Muted below read it.</summary>
    public static BrandPalette Palette => BrandPalette.Valdemex;

    /// <summary>
    /// These read BrandPalette.Valdemex through Palette, so they are fixed colours and do not follow
    /// an appearance-mode switch the way the IndigoTheme brushes do.
    /// </summary>
    public static Color Ink => Palette.Ink;
    public static Color InkLift => Palette.Lift;
    public static Color GreenLight => Palette.Light;
    public static Color Green => Palette.Accent;
    public static Color Mint => Palette.Mint;
    public static Color Muted => Palette.Muted;

    // Captured once from the theme values at type initialisation.
    public static readonly Color UiGreen = IndigoTheme.Indigo;
    /// <summary>
    /// These static readonly fields take IndigoTheme's getters once, while Mode is still the
    /// default Dark. They keep the Dark values even after ApplyMode switches to Light.
    /// </summary>
    public static readonly Color UiGreenLight = IndigoTheme.Lavender;
    public static readonly Color UiGreenDeep = IndigoTheme.Indigo;
    public static readonly Color UiOnGreen = IndigoTheme.OnIndigo;

    /// <summary>
    /// Fixed dark palette, kept so every signature that still takes a
    /// <c>BrandPalette</c> compiles unchanged while the app exposes a single palette.
    /// </summary>
    public static readonly BrandPalette Ui = new BrandPalette(
        lift: 0x16171F, ink: 0x16171F, wash: 0x4549E0, accent: 0x4549E0,
        light: 0xA9ABFF, deep: 0x4549E0, deeper: 0x2E31A6, muted: 0xA8A8B8, mint: 0xFFFFFF);

    /// <summary>App background (the shared <see cref="IndigoTheme.BgBrush"/>). Kept non-frozen so the global colour switch can re-tint it in place.</summary>
    public static readonly SolidColorBrush AppBackground = IndigoTheme.BgBrush;

    /// <summary>Legacy alias for the one shared shell fill. Kept as a distinct reference so old callers compile, but it is not translucent.</summary>
    public static readonly SolidColorBrush AppBackgroundTranslucent = IndigoTheme.BgBrush;

    /// <summary>Opaque variant of <see cref="AppBackground"/> (the same shared shell fill) for popups and windows whose background is transparent. Kept non-frozen so a switch re-tints it.</summary>
    public static readonly SolidColorBrush AppBackgroundFallback = IndigoTheme.BgBrush;

    /// <summary>Panel/card surface (the shared <see cref="IndigoTheme.SurfaceBrush"/>). Kept non-frozen so the global switch can re-tint in place.</summary>
    public static readonly SolidColorBrush PanelFill = IndigoTheme.SurfaceBrush;

    /// <summary>Sidebar surface (the shared <see cref="IndigoTheme.SideBrush"/>). Kept non-frozen so the global switch can re-tint in place.</summary>
    public static readonly SolidColorBrush SidebarFill = IndigoTheme.SideBrush;

    /// <summary>Section label colour.</summary>
    public static readonly SolidColorBrush SectionLabel = IndigoTheme.MutedBrush;
    /// <summary>Secondary text colour.</summary>
    public static readonly SolidColorBrush Secondary = IndigoTheme.MutedBrush;
    /// <summary>Hairline (divider) colour (the shared <see cref="IndigoTheme.LineBrush"/>). Kept non-frozen so the global switch can re-tint in place.</summary>
    public static readonly SolidColorBrush Hairline = IndigoTheme.LineBrush;
    /// <summary>Opaque form of <see cref="AppBackground"/> for windows that cannot rely on transparent layering.</summary>
    public static readonly SolidColorBrush AppBackgroundSolid = IndigoTheme.BgBrush;

    /// <summary>Bell gradient (top-to-bottom: light -> accent -> accent), frozen.</summary>
    public static readonly LinearGradientBrush BellGradient = Make(new LinearGradientBrush {
        StartPoint = new Point(0.5, 0.0),
        EndPoint   = new Point(0.5, 1.0),
        GradientStops =
        {
            new GradientStop(BrandPalette.Valdemex.Light, 0.0),
            new GradientStop(BrandPalette.Valdemex.Accent, 0.5),
            new GradientStop(BrandPalette.Valdemex.Accent, 1.0),
        }
    });

    /// <summary>Drop shadow behind cards/panels (currently fully transparent). A new frozen instance per call.</summary>
    public static DropShadowEffect PanelShadow()
    {
        // All values are zero, so the effect draws nothing visible, but callers still get an
        // Effect instance they can attach.
        var effect = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 0,
            ShadowDepth = 0,
            Direction = 270,
            Opacity = 0,
        };
        // The effect is frozen, so it cannot be modified afterwards. Each call builds a new
        // instance rather than sharing one.
        effect.Freeze();
        return effect;
    }

    /// <summary>
    /// Frozen gradients can be shared across elements, but they can never be re-tinted.
    /// BellGradient therefore stays on the Valdemex colours in every mode.
    /// </summary>
    private static LinearGradientBrush Make(LinearGradientBrush b) { b.Freeze(); return b; }

    // ---------------------------------------------------------------- typefaces

    // Every family is bundled under Resources/Fonts and referenced by its internal family name.
    private static FontFamily Fam(string name) =>
        new FontFamily(new Uri("pack://application:,,,/"), "./Resources/Fonts/#" + name);

    /// <summary>
    /// Unlike IndigoTheme.Fam, these families carry no fallback name. If a bundled face is missing,
    /// WPF falls back to its own default font.
    /// </summary>
    public static readonly FontFamily SpaceGrotesk = Fam("Space Grotesk");
    public static readonly FontFamily Manrope      = Fam("Manrope");
    public static readonly FontFamily Angkor       = Fam("Angkor");
    public static readonly FontFamily BebasNeue    = Fam("Bebas Neue");
    public static readonly FontFamily OswaldLight  = Fam("Oswald Light");
}

/// <summary>
/// The active appearance mode and its colours. The <c>*Brush</c> instances are deliberately <b>non</b>-frozen, so
/// <see cref="ApplyMode"/> can re-tint them in place and every control bound to them repaints live; the app-level
/// <c>Indigo*</c>/<c>Valdemex*</c> resources are replaced with fresh brushes of the new colours.
/// </summary>
public static class IndigoTheme
{
    /// <summary>
    /// Every colour literal in this class goes through BrandPalette.C, so hex values are read as
    /// 0xRRGGBB.
    /// </summary>
    private static Color C(uint rgb) => BrandPalette.C(rgb);

    /// <summary>The active mode (default Dark). Set by <see cref="ApplyMode"/>.</summary>
    public static AppearanceMode Mode { get; private set; } = AppearanceMode.Dark;

    /// <summary>
    /// True only for <see cref="AppearanceMode.Light"/>. Renderers that fork their own colours on the light mode read this;
    /// it's set inside <see cref="ApplyMode"/> before the brushes repaint, so a renderer redrawn after a switch sees the new mode.
    /// </summary>
    public static bool IsLight => Mode == AppearanceMode.Light;

    /// <summary>Picks the active mode's variant of a colour: <paramref name="dark"/> for Dark, <paramref name="light"/> for every other mode.</summary>
    private static Color T(uint dark, uint light) => C(Mode == AppearanceMode.Dark ? dark : light);

    // Non-frozen, in-place-mutable brushes, so a mode switch can repaint every
    // brush-bound surface without restarting.
    private static SolidColorBrush Mutable(Color c) => new SolidColorBrush(c);

    /// <summary>
    /// Each colour is recomputed from Mode on every read. Reading these before ApplyMode runs
    /// yields the Dark values.
    /// </summary>
    public static Color Bg => T(0x16171F, 0xFAFAF7);
    public static Color Side => T(0x101118, 0xF1F0EA);
    public static Color Surface => T(0x21222D, 0xFFFFFF);
    public static Color Line => T(0x33354A, 0xE2E0D8);
    public static Color Indigo => T(0x4549E0, 0x3B3FD8);   // the brand action blue
    public static Color OnIndigo => T(0xFFFFFF, 0xFFFFFF);
    public static Color Paper => T(0xF1EFE8, 0x1D1E2C);
    public static Color OnPaper => T(0x16171F, 0xFFFFFF);
    public static Color Ink => T(0x16171F, 0x1D1E2C);
    // Selected segment / hover accents.
    public static Color Lavender => T(0xA9ABFF, 0x7071AE);
    public static Color LavenderFill => T(0xA9ABFF, 0x9394C2); // selected-pill fill
    public static Color Sage => T(0x9FCFB8, 0xCDE7DA);
    public static Color Sand => T(0xE8C49A, 0xF5D7B5);
    public static Color Stone => T(0xB8B6C8, 0xE2E0D8);
    public static Color Text => T(0xF3F2EE, 0x1D1E2C);
    public static Color Muted => T(0xA8A8B8, 0x5F6070);
    public static Color Quit => T(0xFF8A80, 0xC62828);
    public static Color Grey => T(0x7F7F7F, 0x7F7F7F); // slim mode slider track + end nubs - same in every mode
    public static Color Divider => T(0x2A2B38, 0xE2E0D8);  // "Appearance" section rule
    public static Color Knob => T(0xF1EFE8, 0xFFFFFF);  // slider knob + the indicator-dot fill
    /// <summary>
    /// Any mode other than Dark counts as light here, matching T. The tile and bell swap roles, so
    /// the logo stays visible against the title bar.
    /// </summary>
    public static Color LogoTile => Mode != AppearanceMode.Dark ? Indigo : Paper; // title-bar logo tile

    /// <summary>The title bar's small logo bell fill: Dark keeps the brand indigo, the other modes use the on-indigo colour.</summary>
    public static Color LogoBell => Mode != AppearanceMode.Dark ? OnIndigo : Indigo;

    /// <summary>
    /// These start at the Dark values, matching the default Mode. Until ApplyMode is called, the
    /// brushes and the getters agree only while Mode is Dark.
    /// </summary>
    public static readonly SolidColorBrush BgBrush = Mutable(C(0x16171F));
    public static readonly SolidColorBrush SideBrush = Mutable(C(0x101118));
    public static readonly SolidColorBrush SurfaceBrush = Mutable(C(0x21222D));
    public static readonly SolidColorBrush LineBrush = Mutable(C(0x33354A));
    public static readonly SolidColorBrush IndigoBrush = Mutable(C(0x4549E0));
    public static readonly SolidColorBrush OnIndigoBrush = Mutable(C(0xFFFFFF));
    public static readonly SolidColorBrush PaperBrush = Mutable(C(0xF1EFE8));
    public static readonly SolidColorBrush OnPaperBrush = Mutable(C(0x16171F));
    public static readonly SolidColorBrush InkBrush = Mutable(C(0x16171F));
    public static readonly SolidColorBrush LavenderBrush = Mutable(C(0xA9ABFF));
    public static readonly SolidColorBrush LavenderFillBrush = Mutable(C(0xA9ABFF));
    public static readonly SolidColorBrush SageBrush = Mutable(C(0x9FCFB8));
    public static readonly SolidColorBrush SandBrush = Mutable(C(0xE8C49A));
    public static readonly SolidColorBrush StoneBrush = Mutable(C(0xB8B6C8));
    public static readonly SolidColorBrush TextBrush = Mutable(C(0xF3F2EE));
    public static readonly SolidColorBrush MutedBrush = Mutable(C(0xA8A8B8));
    public static readonly SolidColorBrush QuitBrush = Mutable(C(0xFF8A80));
    public static readonly SolidColorBrush GreyBrush = Mutable(C(0x7F7F7F));
    public static readonly SolidColorBrush DividerBrush = Mutable(C(0x2A2B38));
    public static readonly SolidColorBrush KnobBrush = Mutable(C(0xF1EFE8));
    public static readonly SolidColorBrush LogoTileBrush = Mutable(C(0xF1EFE8));
    public static readonly SolidColorBrush LogoBellBrush = Mutable(C(0x4549E0));
    /// <summary>
    /// This is Dark Indigo (69,73,224) lightened by Lighten(…, 0.05). 255 × 0.05 rounds to 13,
    /// giving (82,86,237).
    /// </summary>
    public static readonly SolidColorBrush IndigoHover = Mutable(Color.FromRgb(82, 86, 237));

    /// <summary>Applies <paramref name="mode"/> by re-tinting the one shared <c>*Brush</c> instances in place (every control binds to these, so they repaint live) plus their mirrored <c>Indigo*</c> DynamicResource keys. No Freeze here - the brushes stay mutable so a later switch still works in-process.</summary>
    public static void ApplyMode(AppearanceMode mode)
    {
        // Mode must be assigned first, because every getter below and RetintResourceDictionary
        // select their value through Mode and IsLight.
        Mode = mode;
        BgBrush.Color = Bg;
        SideBrush.Color = Side;
        SurfaceBrush.Color = Surface;
        LineBrush.Color = Line;
        IndigoBrush.Color = Indigo;
        OnIndigoBrush.Color = OnIndigo;
        PaperBrush.Color = Paper;
        OnPaperBrush.Color = OnPaper;
        InkBrush.Color = Ink;
        LavenderBrush.Color = Lavender;
        LavenderFillBrush.Color = LavenderFill;
        SageBrush.Color = Sage;
        SandBrush.Color = Sand;
        StoneBrush.Color = Stone;
        TextBrush.Color = Text;
        MutedBrush.Color = Muted;
        QuitBrush.Color = Quit;
        GreyBrush.Color = Grey;
        DividerBrush.Color = Divider;
        KnobBrush.Color = Knob;
        LogoTileBrush.Color = LogoTile;
        LogoBellBrush.Color = LogoBell;
        // The hover colour is derived rather than listed, so it tracks Indigo in every mode. In
        // Light it is 0x3B3FD8 raised by 13 per channel.
        IndigoHover.Color = Lighten(Indigo, 0.05);
        // This runs last so the resource entries read the same, already-updated Mode as the shared
        // brushes.
        RetintResourceDictionary();
    }

    /// <summary>Raises <paramref name="c"/> toward white by <paramref name="amount"/> - used for the primary-action hover brush.</summary>
    private static Color Lighten(Color c, double amount) => Color.FromRgb(Up(c.R, amount), Up(c.G, amount), Up(c.B, amount));
    /// <summary>
    /// The step is rounded once, then clamped to 255. A channel of 250 plus 13 stays at 255 instead
    /// of wrapping past the byte range.
    /// </summary>
    private static byte Up(byte v, double amount) => (byte)Math.Min(255, v + (int)Math.Round(255 * amount));

    /// <summary>Refreshes the app-level <c>Indigo*</c>/<c>Valdemex*</c> <see cref="System.Windows.Application.Resources"/> colour brushes to the newly-applied mode values by <b>replacing each entry with a fresh, frozen brush</b> of the new colour, so a <c>DynamicResource</c> binding picks up the new colour. No-op outside a WPF Application.</summary>
    private static void RetintResourceDictionary()
    {
        // Outside a running WPF Application there is no resource dictionary. Only the static
        // brushes are re-tinted then.
        var app = Application.Current;
        if (app is null) return;

        // Assigning a new object to a key is what raises the change that DynamicResource consumers
        // listen for. Mutating an existing entry would fail if that entry is frozen.
        void Set(string key, Color c)
        {
            // Each entry gets its own brush, so freezing it never touches the mutable statics that
            // ApplyMode re-tints.
            var b = new SolidColorBrush(c);   // fresh instance, NOT the static we retint - so no frozen-state hazard
            b.Freeze();
            app.Resources[key] = b;                                // replaces the old (possibly frozen) entry
        }

        // These key strings must match the names used in XAML DynamicResource references. A
        // renamed key leaves those consumers on their old value.
        Set("IndigoBgBrush", Bg);
        Set("IndigoSideBrush", Side);
        Set("IndigoSurfaceBrush", Surface);
        Set("IndigoLineBrush", Line);
        Set("IndigoIndigoBrush", Indigo);
        Set("IndigoIndigoHoverBrush", Lighten(Indigo, 0.05));
        Set("IndigoOnIndigoBrush", OnIndigo);
        Set("IndigoPaperBrush", Paper);
        Set("IndigoInkBrush", Ink);
        Set("IndigoLavenderBrush", Lavender);
        Set("IndigoSageBrush", Sage);
        Set("IndigoSandBrush", Sand);
        Set("IndigoStoneBrush", Stone);
        Set("IndigoTextBrush", Text);
        Set("IndigoMutedBrush", Muted);
        Set("IndigoQuitBrush", Quit);
        Set("IndigoDividerBrush", Divider);
        Set("IndigoKnobBrush", Knob);
        // In Light the empty slider track is translucent lavender. In Dark it reuses the hairline
        // colour.
        Set("IndigoSliderEmptyBrush", IsLight ? BrandPalette.WithOpacity(Lavender, 0.55) : Line);
        // In Dark the ring is fully transparent: alpha 0 keeps the brush but draws nothing.
        Set("IndigoSliderRingBrush", IsLight ? Lavender : Color.FromArgb(0, 0, 0, 0));
        Set("IndigoScrollThumbBrush", IsLight ? C(0xD2D0C6) : C(0x33354A));
        Set("IndigoScrollThumbHoverBrush", IsLight ? C(0xBCBAAF) : C(0x4A4C66));
        Set("IndigoScrollThumbActiveBrush", IsLight ? C(0xA3A197) : C(0x6A6C8A));
        // The hover overlays are low-alpha washes. In Light a dark ink is laid at 15/255 (about
        // 6%); in Dark white is laid at 20/255 (about 8%). Either way it tints whatever lies
        // underneath.
        Set("IndigoRowHoverBrush", IsLight ? Color.FromArgb(15, 0x1D, 0x1E, 0x2C) : Color.FromArgb(20, 255, 255, 255));
        Set("ValdemexTextBrush", Text);
        Set("ValdemexMutedBrush", Muted);
        // The older Valdemex keys are fed from the Indigo set, so Mint and GreenLight both resolve
        // to Lavender, and Green resolves to Indigo.
        Set("ValdemexMintBrush", Lavender);
        Set("ValdemexGreenBrush", Indigo);
        Set("ValdemexGreenLightBrush", Lavender);
        Set("ValdemexOnAccentBrush", OnIndigo);
        Set("ValdemexPanelBrush", Surface);
        Set("ValdemexPopupBrush", Surface);
        Set("ValdemexTrackBrush", Line);
        Set("ValdemexHairlineBrush", Line);
        // In Light, input fields use the line colour so they stand out from white surfaces. In
        // Dark they use the surface colour.
        Set("ValdemexFieldBrush", IsLight ? Line : Surface);
        Set("ValdemexHairlineStrongBrush", IsLight ? C(0xC8C6BB) : C(0x4A4C66));
        Set("ValdemexHoverBrush", IsLight ? Color.FromArgb(18, 0x1D, 0x1E, 0x2C) : Color.FromArgb(26, 255, 255, 255));
        Set("ValdemexPressBrush", IsLight ? Color.FromArgb(31, 0x1D, 0x1E, 0x2C) : Color.FromArgb(41, 255, 255, 255));
        // The selection tint is lighter in Light (18%) than in Dark (30%) over the same Indigo.
        Set("ValdemexSelectedBrush", BrandPalette.WithOpacity(Indigo, IsLight ? 0.18 : 0.30));
    }

    /// <summary>A brush of <paramref name="c"/> at <paramref name="opacity"/>, built by <see cref="BrandPalette.BrushWithOpacity"/>.</summary>
    public static SolidColorBrush Brush(Color c, double opacity = 1.0) =>
        BrandPalette.BrushWithOpacity(c, opacity);

    // --- Typefaces ---------------------------------------------------------------

    private static FontFamily Fam(string name)
    {
        // The family string lists Segoe UI after the bundled face, so glyphs missing from it fall
        // back per character. The catch covers a URI that cannot be built, such as when no pack
        // scheme is registered.
        try { return new FontFamily(new Uri("pack://application:,,,/"), "./Resources/Fonts/#" + name + ", Segoe UI"); }
        catch { return new FontFamily("Segoe UI"); }
    }

    /// <summary>
    /// The display face for the hero digits: the extra-bold static family for weights of 800 and above,
    /// the bold family otherwise.
    /// </summary>
    public static FontFamily Display(FontWeight weight)
    {
        // Weight is compared on the OpenType scale: Bold is 700 and ExtraBold is 800.
        int w = weight.ToOpenTypeWeight();
        if (w >= 800) return DisplayExtraBold;
        return DisplayBold;
    }

    /// <summary>The default display face.</summary>
    public static FontFamily Display() => DisplayBold;

    /// <summary>The weight to draw the display face at: the extra-bold family is drawn at normal weight,
    /// the bold family at bold weight.</summary>
    public static FontWeight DisplayWeight(FontWeight weight)
    {
        int w = weight.ToOpenTypeWeight();
        // This must stay paired with Display. The extra-bold family already carries its weight, so
        // requesting Bold on top would make WPF synthesise extra emboldening.
        return w >= 800 ? FontWeights.Normal : FontWeights.Bold;
    }

    /// <summary>
    /// Below 500 this picks the regular family, 500–599 Medium, and 600–699 SemiBold. From 700 up
    /// it goes back to the regular family, and UiWeight then requests Bold from it.
    /// </summary>
    public static FontFamily Ui(FontWeight weight)
    {
        int w = weight.ToOpenTypeWeight();
        if (w < 700)
        {
            if (w < 600)
            {
                if (w < 500) return UiFamily;
                return UiMedium;
            }
            return UiSemiBold;
        }
        return UiFamily;
    }

    /// <summary>Default UI face — body text. Display faces live in <see cref="Display()"/>.</summary>
    public static FontFamily Ui() => UiMedium;

    // WPF synthesises a FAKE bold (smeared strokes) rather than using the static Bold face
    // when a requested weight maps to a regular family, so pin the family/weight and let the
    // concrete static face draw.
    public static FontWeight UiWeight(FontWeight weight)
    {
        // This must stay in step with Ui: only weights of 700 and above ask for Bold. The Medium
        // and SemiBold families are drawn at Normal so their static faces are used as they are.
        int w = weight.ToOpenTypeWeight();
        if (w < 700) return FontWeights.Normal;
        return FontWeights.Bold;
    }

    /// <summary>
    /// Family and weight come from the paired helpers, so a caller cannot combine a static face
    /// with a mismatched weight.
    /// </summary>
    public static void ApplyUi(DependencyObject el, double size, FontWeight weight)
    {
        TextElement.SetFontFamily(el, Ui(weight));
        TextElement.SetFontWeight(el, UiWeight(weight));
        TextElement.SetFontSize(el, size);
    }

    /// <summary>
    /// This uses the same family/weight pairing as ApplyUi, applied to the display faces.
    /// </summary>
    public static void ApplyDisplay(DependencyObject el, double size, FontWeight weight)
    {
        TextElement.SetFontFamily(el, Display(weight));
        TextElement.SetFontWeight(el, DisplayWeight(weight));
        TextElement.SetFontSize(el, size);
    }

    /// <summary>
    /// A null weight means Medium. The foreground defaults to the shared TextBrush, so the text
    /// repaints live on a mode switch.
    /// </summary>
    public static System.Windows.Controls.TextBlock UiText(string text,
        double size = 14, FontWeight? weight = null, Brush? foreground = null)
    {
        // When a caller passes its own foreground, the text follows a mode switch only if that
        // brush is one of the mutable shared ones.
        var tb = new System.Windows.Controls.TextBlock { Text = text, Foreground = foreground ?? TextBrush };
        ApplyUi(tb, size, weight ?? FontWeights.Medium);
        return tb;
    }

    public static System.Windows.Controls.TextBlock DisplayText(string text,
        double size = 20, FontWeight? weight = null, Brush? foreground = null)
    {
        var tb = new System.Windows.Controls.TextBlock { Text = text, Foreground = foreground ?? TextBrush };
        ApplyDisplay(tb, size, weight ?? FontWeights.Bold);
        return tb;
    }

    // Font families behind Display()/Ui().
    public static readonly FontFamily DisplayBold = Fam("Bricolage Grotesque");
    /// <summary>
    /// These fields sit below the methods but are initialised before any of them can run, as part
    /// of the class's static initialisation.
    /// </summary>
    public static readonly FontFamily DisplayExtraBold = Fam("Bricolage Grotesque ExtraBold");
    public static readonly FontFamily UiFamily = Fam("DM Sans");
    public static readonly FontFamily UiMedium = Fam("DM Sans Medium");
    public static readonly FontFamily UiSemiBold = Fam("DM Sans SemiBold");

    // --- Fixed colours -----------------------------------------------------------
    // Constant colours and frozen brushes that do not follow a mode switch.
    public static class Fixed
    {
        public static readonly Color Text = C(0xF3F2EE);
        public static readonly Color Muted = C(0xA8A8B8);
        public static readonly Color Surface = C(0x21222D);
        public static readonly Color Line = C(0x33354A);
        public static readonly Color Indigo = C(0x4549E0);
        public static readonly Color Paper = C(0xF1EFE8);
        public static readonly Color OnIndigo = C(0xFFFFFF);

        public static readonly SolidColorBrush TextBrush = BrandPalette.B(Text);
        public static readonly SolidColorBrush MutedBrush = BrandPalette.B(Muted);
        public static readonly SolidColorBrush SurfaceBrush = BrandPalette.B(Surface);
        public static readonly SolidColorBrush LineBrush = BrandPalette.B(Line);
        public static readonly SolidColorBrush IndigoBrush = BrandPalette.B(Indigo);
        public static readonly SolidColorBrush PaperBrush = BrandPalette.B(Paper);
        public static readonly SolidColorBrush OnIndigoBrush = BrandPalette.B(OnIndigo);
    }
}
