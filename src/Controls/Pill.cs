using System;
using System.Windows;
using System.Windows.Controls;

namespace Valdemex.Controls
{
    // attached property — set Pill.IsPill="True" on a Border to make it fully round.
    // when IsPill turns on, the corners snap to half the height. works on any Border.
    public static class Pill
    {
        public static readonly DependencyProperty IsPillProperty =
            DependencyProperty.RegisterAttached("IsPill", typeof(bool), typeof(Pill),
                new PropertyMetadata(false, OnIsPillChanged));

        public static bool GetIsPill(DependencyObject d)
        {
            return (bool)d.GetValue(IsPillProperty);
        }

        public static void SetIsPill(DependencyObject d, bool value)
        {
            d.SetValue(IsPillProperty, value);
        }

        static void OnIsPillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Border has a CornerRadius to drive; on any other element the flag is stored but
            // has no effect.
            if (d is not Border b) return;
            // re-apply when layout size changes so the corners track the height
            b.SizeChanged -= OnSizeChanged;
            if ((bool)e.NewValue)
            {
                b.SizeChanged += OnSizeChanged;
                Apply(b);
            }
        }

        static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Apply((Border)sender);
        }

        static void Apply(Border b)
        {
            var h = b.ActualHeight;
            // Before first layout ActualHeight is 0, so nothing is set until SizeChanged reports a
            // real height.
            if (double.IsNaN(h) || double.IsInfinity(h) || h <= 0) return;
            var r = h / 2.0;
            // Skipping near-equal values avoids redundant re-renders, e.g. height 40 keeps radius
            // 20.
            if (Math.Abs(b.CornerRadius.TopLeft - r) > 0.01)
                b.CornerRadius = new CornerRadius(r);
        }
    }
}
