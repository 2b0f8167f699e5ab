/*
 * An icon button that opens a small text card in a Popup at the mouse pointer and closes it on a
 * second click. Because StaysOpen is false, pressing the button while the card is open already
 * closes the popup before Click fires. The Closed handler records that time, and Click refuses to
 * reopen within 250 ms, so that same click does not bring the card back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Valdemex.Theme;

namespace Valdemex.Controls;

/// <summary>An info-i popover: toggle semantics under Popup(StaysOpen=false).</summary>
public sealed class InfoPopoverButton : Button
{
    private readonly Popup _popup;
    /// <summary>
    /// MinValue lets the first click always pass the 250 ms check.
    /// </summary>
    private DateTime _closedAt = DateTime.MinValue;

    public InfoPopoverButton(string title, string text, double hitSize = 28)
    {
        Width = hitSize;
        Height = hitSize;
        Padding = new Thickness(0);
        Cursor = Cursors.Hand;
        Focusable = true;
        VerticalAlignment = VerticalAlignment.Center;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        OverridesDefaultStyle = true;
        Template = ButtonTemplate();
        FocusVisualStyle = Application.Current?.TryFindResource("IndigoFocusVisualRound") as Style;
        ToolTip = "More info";
        System.Windows.Automation.AutomationProperties.SetName(this, "More info about " + title);

        Content = new TextBlock
        {
            Text = "\uE946",
            FontFamily = SleepUi.GlyphFont,
            FontSize = 14,
            Foreground = IndigoTheme.LavenderBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // MaxWidth 300 makes longer text wrap instead of widening the card.
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = IndigoTheme.TextBrush, MaxWidth = 300 };
        IndigoTheme.ApplyUi(body, 13, FontWeights.Normal);
        var card = new Border
        {
            Background = IndigoTheme.SurfaceBrush,
            BorderBrush = IndigoTheme.LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 4, 0, 8),
            Child = body
        };

        // AllowsTransparency lets the card's rounded corners and margin show through instead of a
        // filled rectangle. PlacementMode.MousePoint opens the card where the pointer is, not
        // anchored to the button's edges.
        _popup = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.MousePoint,
            StaysOpen = false,      // outside click closes
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = card
        };
        _popup.Closed += (_, _) => _closedAt = DateTime.UtcNow;
        Click += (_, _) =>
        {
            // Example: with the card open, the user clicks the button. The mouse press closes the
            // card and sets _closedAt, so the Click a moment later sees IsOpen false and a gap
            // under 250 ms, and does nothing. The first branch covers a Click that arrives while
            // the card is still open, such as one triggered from the keyboard.
            if (_popup.IsOpen) _popup.IsOpen = false;
            else if ((DateTime.UtcNow - _closedAt).TotalMilliseconds > 250) _popup.IsOpen = true;
        };
    }

    private static ControlTemplate ButtonTemplate() => (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
}
