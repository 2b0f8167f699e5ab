/*
 * Draws a sidebar row showing and switching the app's light or dark theme. A click anywhere in the
 * row asks SettingsStore to toggle the mode. The switch then redraws from the store's
 * AppearanceModeChanged event, not from the click. Rebuild clears the row and recreates the sun,
 * the pill track with its knob, the moon, the tooltip and the automation text from the current
 * mode. The handler is attached in the constructor and detached on Unloaded.
 */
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
using Border = System.Windows.Controls.Border;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;

namespace Valdemex.Controls
{
    // The sidebar footer switch: a muted sun and a crescent moon flanking a pill switch.
    // The switch is on for the dark theme and off for the light theme. The whole row clicks.
    public sealed class AppearanceSidebarSwitch : Border
    {
        /// <summary>
        /// Track, knob and gap sizes in device-independent pixels; the knob plus its 3px side
        /// margins (26) fits inside the 42px track, leaving room to slide.
        /// </summary>
        private const double TrackW = 42;
        private const double TrackH = 26;
        private const double Knob = 20;
        private const double Gap = 9;
        private readonly SettingsStore _settings;
        private readonly StackPanel _row;
        /// <summary>
        /// Read fresh from the store on each call, so Rebuild always reflects the mode the store
        /// reports.
        /// </summary>
        private bool IsDark => _settings.AppearanceMode == AppearanceMode.Dark;

        public AppearanceSidebarSwitch(SettingsStore settings)
        {
            _settings = settings;
            _row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Padding = new Thickness(12, 8, 8, 8);
            HorizontalAlignment = HorizontalAlignment.Stretch;
            // A transparent brush rather than none lets the whole padded row receive mouse hits,
            // not just the drawn glyphs.
            Background = Brushes.Transparent;
            Cursor = Cursors.Hand;
            Child = _row;
            MouseLeftButtonUp += (_, e) =>
            {
                // Marking the click handled stops it from also reaching parent elements in the
                // sidebar.
                e.Handled = true;
                _settings.ToggleAppearanceMode();
            };
            _settings.AppearanceModeChanged += OnModeChanged;
            // Unhooking on Unloaded keeps the long-lived store from holding this control through
            // its event.
            Unloaded += (_, _) => _settings.AppearanceModeChanged -= OnModeChanged;
            Rebuild();
        }

        private void Rebuild()
        {
            // Children are discarded and recreated on every mode change instead of being restyled
            // in place.
            _row.Children.Clear();
            var dark = IsDark;

            // --- The sun ---
            var sun = new Canvas { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            // An 8.4px core at offset 4.8 is centred on the 18px canvas (4.8 + 4.2 = 9).
            var core = new Ellipse { Width = 8.4, Height = 8.4, Fill = IndigoTheme.MutedBrush };
            Canvas.SetLeft(core, 4.8);
            Canvas.SetTop(core, 4.8);
            sun.Children.Add(core);
            // Eight rays at 45° steps, each running from radius 6.6 to 9 around the centre (9,9);
            // for i = 0 the ray goes from (15.6, 9) to (18, 9), touching the canvas edge.
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI / 4;
                sun.Children.Add(new Line
                {
                    X1 = 9 + Math.Cos(angle) * 6.6,
                    Y1 = 9 + Math.Sin(angle) * 6.6,
                    X2 = 9 + Math.Cos(angle) * 9,
                    Y2 = 9 + Math.Sin(angle) * 9,
                    Stroke = IndigoTheme.MutedBrush,
                    StrokeThickness = 1.7,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                });
            }

            _row.Children.Add(sun);

            // --- The pill switch: knob left for the light theme, right for the dark one ---
            var track = new Grid
            {
                Width = TrackW,
                Height = TrackH,
                Margin = new Thickness(Gap, 0, Gap, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Off = outlined grey pill (light theme); on = indigo pill (dark theme).
            track.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(TrackH / 2),
                Background = dark ? IndigoTheme.IndigoBrush : IndigoTheme.LineBrush,
                BorderBrush = dark
                    ? Brushes.Transparent
                    : IndigoTheme.Brush(IndigoTheme.Muted, 0.55),
                BorderThickness = new Thickness(dark ? 0 : 1.5),
            });
            // The knob slides by alignment alone: with the 3px margins it spans x 3 to 23 when
            // left (light) and 19 to 39 when right (dark) inside the 42px track.
            track.Children.Add(new Ellipse
            {
                Width = Knob,
                Height = Knob,
                Fill = dark
                    ? IndigoTheme.OnIndigoBrush
                    : IndigoTheme.MutedBrush,
                HorizontalAlignment = dark ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 3, 0),
            });
            _row.Children.Add(track);

            // --- The moon: the title-bar button's mark ---
            var moon = AppearanceToggleButton.MoonGlyph(
                dark ? IndigoTheme.LavenderBrush : IndigoTheme.MutedBrush, 13);
            moon.VerticalAlignment = VerticalAlignment.Center;
            _row.Children.Add(moon);

            // The tooltip states the current theme, while the automation help text below reports
            // the switch as On only for dark.
            ToolTip = dark ? "Valdemex is using the dark theme" : "Valdemex is using the light theme";
            AutomationProperties.SetName(this, "Dark theme");
            AutomationProperties.SetHelpText(this, dark ? "On" : "Off");
        }

        /// <summary>
        /// Ignores the mode argument and rereads IsDark in Rebuild.
        /// </summary>
        private void OnModeChanged(object? sender, AppearanceMode mode) => Rebuild();
    }
}
