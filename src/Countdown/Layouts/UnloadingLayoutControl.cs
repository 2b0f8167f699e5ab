/*
 * Shows the view model's clock text as shadowed digits and keeps their size tied to the screen
 * height. While loaded, the control copies ClockText into the text run when Remaining or ClockText
 * changes. It also recomputes the size after every layout pass. Both subscriptions are dropped on
 * unload.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// The Unloading Truck's numeral: the mm:ss clock with a drop shadow, sized from the screen
/// height less 440, clamped to [380, 560], with the digits at 62% of that size.
/// </summary>
public sealed class UnloadingLayoutControl : UserControl
{
    private readonly CountdownViewModel _vm;
    private readonly DefaultTrackedText _text;
    private double _size;

    public UnloadingLayoutControl(CountdownViewModel vm, Valdemex.Theme.BrandPalette palette)
    {
        _vm = vm;
        IsHitTestVisible = false;
        _text = ClockDigitsUtil.MakeDigits(235.6);
        _text.Text = vm.ClockText;
        var inner = new Border { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        inner.Child = ClockDigitsUtil.Guard(_text);
        inner.Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Opacity = 0.25,
            BlurRadius = 24,
            ShadowDepth = 8,
            Direction = 270,
        };
        Content = inner;
        HorizontalAlignment = HorizontalAlignment.Center;
        Height = 480;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a repeated Loaded, as when the control is rehosted, from
        // subscribing twice.
        _vm.PropertyChanged -= OnVmChanged;
        _vm.PropertyChanged += OnVmChanged;
        LayoutUpdated -= OnLayoutUpdated;
        LayoutUpdated += OnLayoutUpdated;
        _text.Text = _vm.ClockText;
        // _size starts at 0, so the first call always applies a size, because the clamped value is
        // at least 380.
        UpdateSize();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _vm.PropertyChanged -= OnVmChanged;
        LayoutUpdated -= OnLayoutUpdated;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CountdownViewModel.Remaining) or nameof(CountdownViewModel.ClockText))
            _text.Text = _vm.ClockText;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => UpdateSize();

    private void UpdateSize()
    {
        // For example, a screen height of 1080 gives 640, which clamps to 560, so the font size is
        // 347.2.
        double s = ClockDigitsUtil.Clamp(ClockDigitsUtil.ScreenHeight(this) - 440, 380, 560);
        // Setting Height starts another layout pass and so another LayoutUpdated; returning on an
        // unchanged size ends that chain.
        if (Math.Abs(s - _size) < 0.5) return;
        _size = s;
        Height = s;
        _text.FontSize = s * 0.62;
    }
}
