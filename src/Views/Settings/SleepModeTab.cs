/*
 * Shows the sleep mode settings by placing one SleepModeEditor in a padded border inside a
 * vertical-only scroller.
 */
using System.Windows;
using System.Windows.Controls;
using Valdemex.Controls;
using Valdemex.Services;

namespace Valdemex.Views.Settings;

/// <summary>
/// “Sleep mode” settings tab — on/off plus where it appears.
/// </summary>
public sealed class SleepModeTab : UserControl
{
    public SleepModeTab(SettingsStore store)
    {
        Border page = new Border
        {
            Padding = new Thickness(28, 10, 28, 28),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The flags ask the editor for its full layout with the sleep card shown, unlike the
        // compact form.
        page.Child = new SleepModeEditor(store, showSleepCard: true, compact: false);

        ScrollViewer scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = page
        };

        Content = scroller;
    }
}
