using System.Windows;
using System.Windows.Input;
using Valdemex.Theme;

namespace Valdemex.Controls
{
    /// Valdemex's app button, in one place so every screen and dialog carries the same shape
    /// and colours. The look comes from IndigoChrome for the matching button kind and is
    /// refreshed on hover.
    public class AppPill : BrandPill
    {
        static AppPill()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(AppPill), new FrameworkPropertyMetadata(typeof(AppPill)));
        }

        public AppPill()
        {
            // Replaces BrandPill's default palette; any value set later still triggers Update
            // through OnChanged.
            Palette = BrandTheme.Ui;
            Update();
        }

        protected override void Update()
        {
            // Maps brand kinds to the app's button kinds; any kind not listed, including Primary,
            // gets the primary look.
            var kind = Kind switch
            {
                BrandPillKind.Outline => IndigoButtonKind.Secondary,
                BrandPillKind.Destructive => IndigoButtonKind.Destructive,
                BrandPillKind.DestructiveTinted => IndigoButtonKind.DestructiveTinted,
                _ => IndigoButtonKind.Primary,
            };
            // IsMouseOver is read here, so the look is only correct if Update runs again on every
            // enter and leave.
            IndigoChrome.ApplyLook(this, kind, Compact, IsMouseOver);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            Update();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Update();
        }
    }
}
