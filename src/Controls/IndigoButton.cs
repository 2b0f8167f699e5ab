/*
 * Gives buttons the brand look by writing local property values in code rather than through style
 * triggers. IndigoButton calls IndigoChrome.ApplyLook with its Kind, Compact and mouse-over state
 * on construction, on every change to Kind or Compact, and on mouse enter and leave, so hover
 * colors are reapplied each time. ApplyLook is internal and takes any Button, so other buttons in
 * the assembly can share the same look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>Attached look properties for Indigo buttons.</summary>
public static class IndigoChrome
{
    /// <summary>
    /// Attached, so any element can carry a corner radius. The default is 16, and ApplyLook
    /// overwrites it with 14 or 16 on every call.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(IndigoChrome),
            new FrameworkPropertyMetadata(new CornerRadius(16)));

    public static CornerRadius GetCornerRadius(DependencyObject d) => (CornerRadius)d.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject d, CornerRadius v) => d.SetValue(CornerRadiusProperty, v);

    /// <summary>
    /// Sizes come from two flags, and the round kinds (Round, RoundFill) take priority over
    /// compact. A round button gets radius 14, minimum height 40 and horizontal padding 18. A
    /// compact button gets 14, 36 and 14. Any other button gets 16, 44 and 20. Because these are
    /// local values, they take precedence over style setters for the same properties.
    /// </summary>
    internal static void ApplyLook(Button b, IndigoButtonKind kind, bool compact, bool hover)
    {
        bool round = kind == IndigoButtonKind.Round || kind == IndigoButtonKind.RoundFill;
        double r = (compact || round) ? 14 : 16;
        SetCornerRadius(b, new CornerRadius(r));
        IndigoTheme.ApplyUi(b, 14, FontWeights.Bold);
        b.Cursor = Cursors.Hand;
        b.MinHeight = round ? 40 : (compact ? 36 : 44);
        b.Padding = round ? new Thickness(18, 0, 18, 0) : (compact ? new Thickness(14, 0, 14, 0) : new Thickness(20, 0, 20, 0));
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        switch (kind)
        {
            case IndigoButtonKind.Primary:
                b.Background = hover ? IndigoTheme.IndigoHover : IndigoTheme.IndigoBrush;
                b.BorderBrush = Brushes.Transparent;
                b.BorderThickness = new Thickness(0);
                b.Foreground = IndigoTheme.OnIndigoBrush;
                break;
            case IndigoButtonKind.Secondary:
                b.Background = Brushes.Transparent;
                b.BorderBrush = hover ? IndigoTheme.MutedBrush : IndigoTheme.LineBrush;
                b.BorderThickness = new Thickness(2);
                b.Foreground = IndigoTheme.TextBrush;
                break;
            case IndigoButtonKind.DestructiveTinted:
                b.Background = IndigoTheme.Brush(IndigoTheme.Quit, hover ? 0.2 : 0.12);
                b.BorderBrush = Brushes.Transparent;
                b.BorderThickness = new Thickness(0);
                b.Foreground = IndigoTheme.QuitBrush;
                break;
            case IndigoButtonKind.DestructiveSolid:
                b.Background = hover ? IndigoTheme.Brush(IndigoTheme.Quit, 0.85) : IndigoTheme.QuitBrush;
                b.BorderBrush = Brushes.Transparent;
                b.BorderThickness = new Thickness(0);
                // On the solid destructive fill, the text brush follows the theme's light mode:
                // on-indigo when light, ink otherwise.
                b.Foreground = IndigoTheme.IsLight ? IndigoTheme.OnIndigoBrush : IndigoTheme.InkBrush;
                break;
            // RoundFill and any other kind not listed above land here, so they share the Round
            // colors.
            default: // Round
                b.Background = hover ? IndigoTheme.Brush(IndigoTheme.Quit, 0.08) : Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                b.BorderThickness = new Thickness(0);
                b.Foreground = IndigoTheme.QuitBrush;
                break;
        }
    }
}

/// <summary>A button in the brand shape and color. Default template; look via Kind.</summary>
public class IndigoButton : Button
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(IndigoButtonKind), typeof(IndigoButton),
            new PropertyMetadata(IndigoButtonKind.Primary, (d, _) => ((IndigoButton)d).Update()));

    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(IndigoButton),
            new PropertyMetadata(false, (d, _) => ((IndigoButton)d).Update()));

    static IndigoButton()
    {
        // Makes WPF look up the implicit style keyed by IndigoButton instead of the one keyed by
        // Button.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IndigoButton),
            new FrameworkPropertyMetadata(typeof(IndigoButton)));
    }

    /// <summary>
    /// Applies the look once at construction. The property callbacks fire only when Kind or Compact
    /// change, so a button left at Primary and non-compact would otherwise never be styled.
    /// </summary>
    public IndigoButton() => Update();

    public IndigoButtonKind Kind { get => (IndigoButtonKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>Compact height (36) instead of the full 44.</summary>
    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }

    protected override void OnMouseEnter(MouseEventArgs e) { base.OnMouseEnter(e); Update(); }
    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); Update(); }

    private void Update() => IndigoChrome.ApplyLook(this, Kind, Compact, IsMouseOver);
}
