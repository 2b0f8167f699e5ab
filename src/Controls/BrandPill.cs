/*
 * Defines a styled button whose text, padding, brushes and drop shadow are recomputed from three
 * inputs: Kind, Compact and Palette. A change to any of the three runs the virtual Update through
 * OnChanged, so subclasses can replace the look by overriding Update. By default Update computes
 * the brushes and padding, stored in read-only dependency properties, and adds a shadow on the
 * template's PART_Face border. That border is only found in OnApplyTemplate, so Update runs again
 * there to add the shadow the earlier calls could not.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Valdemex.Theme;

namespace Valdemex.Controls
{
    /// Valdemex Design's shared interactive pill. The primary surface uses the palette's
    /// gradient; other kinds are transparent with a light outline.
    public class BrandPill : Button
    {
        /// <summary>
        /// Kind, Compact and Palette are the inputs; each change calls Update through OnChanged.
        /// </summary>
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(BrandPillKind), typeof(BrandPill), new PropertyMetadata(BrandPillKind.Primary, OnChanged));
        public static readonly DependencyProperty CompactProperty = DependencyProperty.Register(
            nameof(Compact), typeof(bool), typeof(BrandPill), new PropertyMetadata(false, OnChanged));
        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(
            nameof(Palette), typeof(BrandPalette), typeof(BrandPill), new PropertyMetadata(null, OnChanged));
        /// <summary>
        /// These four properties are outputs: their setters are private and only the update path
        /// writes them.
        /// </summary>
        public static readonly DependencyProperty FaceBrushProperty = DependencyProperty.Register(
            nameof(FaceBrush), typeof(Brush), typeof(BrandPill));
        public static readonly DependencyProperty RestBorderBrushProperty = DependencyProperty.Register(
            nameof(RestBorderBrush), typeof(Brush), typeof(BrandPill));
        public static readonly DependencyProperty HoverBorderBrushProperty = DependencyProperty.Register(
            nameof(HoverBorderBrush), typeof(Brush), typeof(BrandPill));
        public static readonly DependencyProperty PillPaddingProperty = DependencyProperty.Register(
            nameof(PillPadding), typeof(Thickness), typeof(BrandPill));

        private Border? _face;

        static BrandPill()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BrandPill), new FrameworkPropertyMetadata(typeof(BrandPill)));
        }

        public BrandPill()
        {
            // Assigning a palette here already fires OnChanged, since it differs from the null
            // default; because Update is virtual, a subclass override runs before that subclass's
            // own constructor body.
            Palette = BrandPalette.Valdemex;
            Update();
        }

        public BrandPillKind Kind { get => (BrandPillKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
        public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }
        public BrandPalette Palette { get => (BrandPalette)GetValue(PaletteProperty); set => SetValue(PaletteProperty, value); }
        public Brush FaceBrush { get => (Brush)GetValue(FaceBrushProperty); private set => SetValue(FaceBrushProperty, value); }
        public Brush RestBorderBrush { get => (Brush)GetValue(RestBorderBrushProperty); private set => SetValue(RestBorderBrushProperty, value); }
        public Brush HoverBorderBrush { get => (Brush)GetValue(HoverBorderBrushProperty); private set => SetValue(HoverBorderBrushProperty, value); }
        public Thickness PillPadding { get => (Thickness)GetValue(PillPaddingProperty); private set => SetValue(PillPaddingProperty, value); }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((BrandPill)d).Update();

        protected virtual void Update() => UpdateBrand();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // PART_Face is optional; if the template lacks a Border by that name, _face stays null
            // and no shadow is drawn.
            _face = GetTemplateChild("PART_Face") as Border;
            Update();
        }

        private void UpdateBrand()
        {
            // A null Palette, such as one cleared by a caller, falls back to the Valdemex palette
            // instead of failing.
            var palette = Palette ?? BrandPalette.Valdemex;
            var primary = Kind == BrandPillKind.Primary;

            FontFamily = BrandTheme.Manrope;
            FontWeight = FontWeights.Bold;
            FontSize = Compact ? 12.5 : 16;
            Foreground = primary ? palette.OnAccentBrush : Brushes.White;
            PillPadding = Compact ? new Thickness(16, 7, 16, 7) : new Thickness(34, 15, 34, 15);
            Cursor = Cursors.Hand;
            // Non-primary kinds keep a transparent face and show only their outline.
            FaceBrush = primary ? palette.PrimaryGradient : Brushes.Transparent;
            // Primary pills show no border at rest, while other kinds get the palette's light
            // colour at 35% opacity.
            RestBorderBrush = primary
                ? Brushes.Transparent
                : BrandPalette.BrushWithOpacity(palette.Light, 0.35);
            HoverBorderBrush = primary
                ? BrandPalette.BrushWithOpacity(Colors.White, 0.9)
                : palette.LightBrush;

            // Before the template is applied _face is null, so the shadow waits for the Update
            // call in OnApplyTemplate.
            if (_face is not null)
            {
                // A direction of 270 casts the accent-coloured shadow straight down; compact pills
                // get a smaller, fainter shadow (6 blur, depth 3, 0.18) than full-size ones (12,
                // 10, 0.28), and non-primary kinds have none.
                _face.Effect = primary
                    ? new DropShadowEffect
                    {
                        Color = palette.Accent,
                        Opacity = Compact ? 0.18 : 0.28,
                        BlurRadius = Compact ? 6 : 12,
                        ShadowDepth = Compact ? 3 : 10,
                        Direction = 270,
                    }
                    : null;
            }
        }
    }
}
