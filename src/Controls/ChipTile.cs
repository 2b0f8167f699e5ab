using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valdemex.Controls
{
    /// A clickable tile whose selected state recolors its own fill and border in place.
    /// One border thickness serves both states and callers set Padding themselves, so
    /// selecting a tile never shifts its content.
    public class ChipTile : Border
    {
        private bool _hover;
        private bool _selected;

        public event Action? Clicked;

        /// <summary>
        /// Setting IsSelected reapplies the look at once; the brush and thickness
        /// properties only take effect on the next Apply.
        /// </summary>
        public bool IsSelected
        {
            get => _selected;
            set { _selected = value; Apply(); }
        }

        public Brush RestFill { get; set; } = Brushes.Transparent;
        public Brush SelectedFill { get; set; } =
            Theme.BrandPalette.BrushWithOpacity(Theme.BrandTheme.Ui.Accent, 0.16);
        public Brush SelectedStroke { get; set; } = Theme.BrandTheme.Ui.AccentBrush;
        public Brush RestStroke { get; set; } = Brushes.Transparent;
        public Brush HoverFill { get; set; } =
            Theme.BrandPalette.BrushWithOpacity(Colors.White, 0.06);
        public double StrokeThickness { get; set; } = 1;

        public ChipTile()
        {
            Focusable = true;
            // The default focus rectangle is removed; the tile shows no focus cue of its own.
            FocusVisualStyle = null;
            Cursor = Cursors.Hand;
            SnapsToDevicePixels = true;
            // The brushes are set after construction, so the look is applied once loaded.
            Loaded += (_, _) => Apply();
        }

        /// <summary>The name automation tools read for the tile.</summary>
        public void SetAutomation(string name) => AutomationProperties.SetName(this, name);

        public void Apply()
        {
            // Selection takes priority over hover, so hovering a selected tile leaves its fill
            // unchanged.
            Background = _selected ? SelectedFill : _hover ? HoverFill : RestFill;
            BorderBrush = _selected ? SelectedStroke : RestStroke;
            BorderThickness = new Thickness(StrokeThickness);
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
