/*
 * Creates a rounded, horizontally stretching card Border around optional content. By default it
 * uses the theme surface brush, 14 units of padding on every side and a radius of 22.
 */
using System.Windows;
using System.Windows.Controls;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>
/// Rounded settings card.
/// </summary>
public static class ValdemexPanel
{
    public const double DefaultRadius = 22;

    /// <summary>
    /// A null content yields an empty card, and a non-null fill replaces the theme brush.
    /// </summary>
    public static Border Create(UIElement? content = null, double padding = 14, double radius = DefaultRadius,
                                 System.Windows.Media.Brush? fill = null)
    {
        return new Border
        {
            Background              = fill ?? IndigoTheme.SurfaceBrush,
            CornerRadius            = new CornerRadius(radius),
            Padding                 = new Thickness(padding),
            HorizontalAlignment     = HorizontalAlignment.Stretch,
            Child                   = content,
        };
    }
}
