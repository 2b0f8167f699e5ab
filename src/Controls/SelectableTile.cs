using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valdemex.Controls
{
    /// A clickable tile whose selected state recolors its own fill and border in place.
    /// The difference between rest and selected border thickness is added to the padding,
    /// so selecting a tile never shifts its content.
    public class SelectableTile : Border
    {
        private bool _hover;
        private bool _selected;
        /// <summary>
        /// Setting BasePadding or IsSelected reapplies the look at once; the brush and thickness
        /// properties only take effect on the next Apply.
        /// </summary>
        private Thickness _basePadding;

        public event Action? Clicked;

        public Thickness BasePadding
        {
            get => _basePadding;
            set { _basePadding = value; Apply(); }
        }

        public bool IsSelected
        {
            get => _selected;
            set { _selected = value; Apply(); }
        }

        public Brush SelectedFill { get; set; } =
            Theme.BrandPalette.BrushWithOpacity(Theme.BrandTheme.Ui.Accent, 0.16);
        public Brush SelectedStroke { get; set; } = Theme.BrandTheme.Ui.AccentBrush;
        public Brush RestStroke { get; set; } = Brushes.Transparent;
        public Brush HoverFill { get; set; } =
            Theme.BrandPalette.BrushWithOpacity(Colors.White, 0.06);
        public double RestThickness { get; set; } = 1;
        public double SelectedThickness { get; set; } = 1;

        public SelectableTile()
        {
            Focusable = true;
            // The default focus rectangle is removed; the tile shows no focus cue of its own.
            FocusVisualStyle = null;
            Cursor = Cursors.Hand;
            SnapsToDevicePixels = true;
            Apply();
        }

        public void Apply()
        {
            var sel = _selected ? SelectedThickness : RestThickness;
            // With rest 1 and selected 2, the unselected tile gets 1px extra padding and the
            // selected one gets 0, so the border plus padding stays constant.
            var extra = Math.Max(SelectedThickness, RestThickness) - sel;
            // Selection takes priority over hover, so hovering a selected tile leaves its fill
            // unchanged.
            Background = _selected ? SelectedFill : _hover ? HoverFill : Brushes.Transparent;
            BorderBrush = _selected ? SelectedStroke : RestStroke;
            BorderThickness = new Thickness(sel);
            Padding = new Thickness(_basePadding.Left + extra, _basePadding.Top + extra,
                                    _basePadding.Right + extra, _basePadding.Bottom + extra);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true; Apply();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false; Apply();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A release outside the tile, after the press moved off it, does not count as a click.
            if (IsMouseOver) Clicked?.Invoke();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter and Space are marked handled so the key does not also reach parent handlers.
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true;
                Clicked?.Invoke();
            }
        }
    }
}
