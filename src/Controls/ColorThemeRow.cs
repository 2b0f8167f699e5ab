/*
 * Builds one selectable tile for a color-theme picker: a round swatch, the theme's display name
 * and, only when selected, a check mark, laid out in a three-column grid. The constructor sets the
 * selection look on the ChipTile base, wires the click callback and assembles the grid. Swatch
 * draws the icon, and Wedge supplies each pie slice when the theme is ColorThemeID.Colors.
 * Selection is fixed at construction, because the check mark is added only at that point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>The Appearance color grid: a wedge-swatch tile plus a label, with a check mark on the selected theme.</summary>
public sealed class ColorThemeRow : ChipTile
{
    public ColorThemeID Theme { get; }

    public ColorThemeRow(ColorThemeID theme, bool isSelected, Action onClick)
    {
        Theme = theme;
        CornerRadius = new CornerRadius(8);
        SelectedFill = BrandPalette.BrushWithOpacity(BrandTheme.Ui.Accent, 0.16);
        SelectedStroke = BrandTheme.Ui.AccentBrush;
        RestStroke = Brushes.Transparent;
        StrokeThickness = 1;
        Padding = new Thickness(8, 6, 8, 6);
        Clicked += onClick;

        var grid = new Grid();
        // Auto, star, auto: the swatch and check keep their natural width while the label column
        // takes all remaining width, which keeps the check mark against the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var swatch = Swatch(theme);
        swatch.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(swatch, 0);
        grid.Children.Add(swatch);

        var label = new TextBlock
        {
            Text = theme.DisplayName(),
            FontFamily = IndigoTheme.UiFamily,
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        if (isSelected)
        {
            var check = new Path
            {
                Data = Geometry.Parse("M1,6 L5,10 L13,1"),
                Stroke = BrandTheme.Ui.AccentBrush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 2, 0)
            };
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }

        Child = grid;
        IsSelected = isSelected;
    }

    /// <summary>A 22x22 circle of wedges in the theme colors, or one gradient disc.</summary>
    private static FrameworkElement Swatch(ColorThemeID theme)
    {
        var box = new Grid { Width = 22, Height = 22 };
        // The Colors entry shows every single theme at once. The 360 degrees are split evenly
        // among ColorThemeIDExtensions.Singles, starting at -90 (straight up on screen) and going
        // clockwise. With 4 singles, step is 90 and wedge 1 spans 0 to 90 degrees.
        if (theme == ColorThemeID.Colors)
        {
            var canvas = new Canvas { Width = 22, Height = 22 };
            var singles = ColorThemeIDExtensions.Singles;
            double step = 360.0 / singles.Length;
            for (int i = 0; i < singles.Length; i++)
            {
                var wedge = new Path
                {
                    Data = Wedge(11, 11, 11, -90 + step * i, -90 + step * (i + 1)),
                    Fill = singles[i].Palette().AccentBrush
                };
                canvas.Children.Add(wedge);
            }
            box.Children.Add(canvas);
        }
        else
        {
            box.Children.Add(new Ellipse { Fill = theme.Palette().PrimaryGradient });
        }
        // A faint white ring is laid over either kind of swatch; IsHitTestVisible false keeps it
        // from taking mouse input.
        box.Children.Add(new Ellipse
        {
            Stroke = BrandPalette.BrushWithOpacity(Colors.White, 0.25),
            StrokeThickness = 1,
            IsHitTestVisible = false
        });
        return box;
    }

    /// <summary>
    /// Returns a closed pie slice centered at (cx, cy): a line from the center out to angle a0Deg,
    /// then an arc to a1Deg, closed back to the center. Because isLargeArc is false, a slice comes
    /// out right only when it spans at most 180 degrees. For cx = cy = r = 11, P(0) is (22, 11) and
    /// P(90) is (11, 22).
    /// </summary>
    private static Geometry Wedge(double cx, double cy, double r, double a0Deg, double a1Deg)
    {
        Point P(double deg) => new(
            cx + r * Math.Cos(deg * Math.PI / 180.0),
            cy + r * Math.Sin(deg * Math.PI / 180.0));

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(cx, cy), true, true);
            ctx.LineTo(P(a0Deg), true, false);
            // Sweep clockwise in screen coords (y down): positive angle delta.
            ctx.ArcTo(P(a1Deg), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry read-only, which lets WPF share it and skip change tracking.
        g.Freeze();
        return g;
    }
}
