using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Controls
{
    // The title-bar control: a quiet ghost button showing the theme a click switches TO.
    // Dark theme -> a sun; light theme -> a crescent moon. Separate instance from the sidebar
    // toggle on purpose: each lives exactly once, so no parent-reuse moves are needed.
    public sealed class AppearanceToggleButton : Button
    {
        private readonly SettingsStore _settings;
        private readonly Grid _face;
        private bool IsDark => _settings.AppearanceMode == AppearanceMode.Dark;

        public AppearanceToggleButton(SettingsStore settings)
        {
            _settings = settings;
            Width = 28;
            Height = 28;
            Padding = new Thickness(0);
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            VerticalAlignment = VerticalAlignment.Center;
            // Setting the template before any visual state exists means the default chrome never
            // renders; the presenter only centres the glyph grid.
            Content = _face = new Grid { Width = 28, Height = 28 };

            // Hide every default button visual (subtle hover wash, focus/press tints).
            Template = TransparentTemplate();

            // The click only asks the store to flip the mode; the glyph is redrawn by
            // OnModeChanged when the store raises AppearanceModeChanged.
            Click += (_, _) => _settings.ToggleAppearanceMode();
            MouseEnter += (_, _) => Rebuild(true);
            MouseLeave += (_, _) => Rebuild(false);
            // The store outlives this button, so the handler is removed on Unloaded to keep the
            // store from holding a detached button alive.
            _settings.AppearanceModeChanged += OnModeChanged;
            Unloaded += (_, _) => _settings.AppearanceModeChanged -= OnModeChanged;
            // Draw once up front so the button is never blank before the first hover or mode
            // change.
            Rebuild(false);
        }

        private static ControlTemplate TransparentTemplate()
        {
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = presenter };
            // A sealed template is read-only and can be shared without being changed later.
            template.Seal();
            return template;
        }

        private void Rebuild(bool hovered)
        {
            // Every redraw starts from an empty grid, so hover and mode changes never stack old
            // glyphs.
            _face.Children.Clear();
            var dark = IsDark;

            // Hover: a soft circle behind the glyph, hinting the circular button.
            if (hovered)
            {
                // Added before the glyph so the circle sits beneath it in the grid's draw order.
                _face.Children.Add(new Ellipse
                {
                    Width = 28,
                    Height = 28,
                    Fill = IndigoTheme.SurfaceBrush,
                });
            }

            if (dark)
            {
                // Switching to light: a small sun.
                var sun = new Canvas { Width = 28, Height = 28 };
                // Centred in the 28px canvas: 8.8 + 10.4 / 2 = 14, the centre used for the rays.
                var core = new Ellipse { Width = 10.4, Height = 10.4, Fill = IndigoTheme.MutedBrush };
                Canvas.SetLeft(core, 8.8);
                Canvas.SetTop(core, 8.8);
                sun.Children.Add(core);
                for (var i = 0; i < 8; i++)
                {
                    // Eight rays at 45 degree steps, each running from radius 8.2 to 11 around
                    // (14, 14), which leaves a gap past the 5.2 radius core.
                    var angle = i * Math.PI / 4;
                    var ray = new Line
                    {
                        X1 = 14 + Math.Cos(angle) * 8.2,
                        Y1 = 14 + Math.Sin(angle) * 8.2,
                        X2 = 14 + Math.Cos(angle) * 11,
                        Y2 = 14 + Math.Sin(angle) * 11,
                        Stroke = IndigoTheme.MutedBrush,
                        StrokeThickness = 1.9,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    };
                    sun.Children.Add(ray);
                }

                _face.Children.Add(sun);
            }
            else
            {
                // Switching to dark: a ringed indigo crescent moon.
                _face.Children.Add(new Ellipse
                {
                    Width = 26.4,
                    Height = 26.4,
                    Stroke = IndigoTheme.LineBrush,
                    StrokeThickness = 1.5,
                    Fill = Brushes.Transparent,
                });
                // Shared with the sidebar switch so both controls draw the same moon.
                _face.Children.Add(MoonGlyph(IndigoTheme.IndigoBrush, 13));
            }

            // No separate name line: the glyph already conveys the toggle.
            ToolTip = dark ? "Switch to the light theme" : "Switch to the dark theme";
            // The name stays fixed while the help text and tooltip follow the mode, so screen
            // readers always announce the same control.
            AutomationProperties.SetName(this, "Appearance");
            AutomationProperties.SetHelpText(this, dark
                ? "Switches Valdemex to the light theme"
                : "Switches Valdemex to the dark theme");
        }

        // A crescent moon: the full ring (r=10 about 12,12) minus a 10.6px disc cut up-right,
        // drawn as one path with no outline, stretched to `size` and optionally rotated.
        internal static FrameworkElement MoonGlyph(Brush fill, double size, double tilt = -18)
        {
            // Both discs live in a 24-unit box; Stretch.Uniform scales the result to size, so
            // these numbers set only the shape, not the drawn size.
            var ring = new EllipseGeometry(new Point(12, 12), 10, 10);
            var cut = new EllipseGeometry(new Point(16.8, 8.2), 10.6, 10.6);
            var shape = new CombinedGeometry(GeometryCombineMode.Exclude, ring, cut);
            // Frozen geometry cannot change and can be shared across threads.
            shape.Freeze();
            return new Path
            {
                Data = shape,
                Fill = fill,
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(tilt),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// IsMouseOver keeps the hover circle if the mode changes while the pointer is over the
        /// button.
        /// </summary>
        private void OnModeChanged(object? sender, AppearanceMode mode) => Rebuild(IsMouseOver);
    }
}
