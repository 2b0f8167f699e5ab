/*
 * Shows whether sleep mode is active and lets the user switch it. Toggling writes to the settings
 * store, and Refresh then re-reads the store to set both the switch and the status line. Refresh
 * runs at construction, on load, on any store property change and every five seconds while loaded.
 * The store subscription and the timer exist only between Loaded and Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Valdemex.Models;
using Valdemex.Services;

namespace Valdemex.Controls;

/// <summary>
/// Home-page Sleep mode card: status line + switch.
/// </summary>
public sealed class SleepModeCard : UserControl
{
    private readonly SettingsStore _store;
    private readonly CheckBox _switch;
    private readonly TextBlock _status;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Tracks the store subscription so that repeated Loaded events never attach the handler twice.
    /// </summary>
    private bool _subscribed;

    public SleepModeCard(SettingsStore store, bool compact)
    {
        _store = store;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = SleepUi.GlyphBadge(SleepUi.GlyphMoon, compact ? 36 : 40); // Sleep
        grid.Children.Add(badge);

        var mid = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        mid.Children.Add(SleepUi.Text("Sleep mode", 14, SleepUi.TextBrush, bold: true));
        _status = SleepUi.Text("", 12, SleepUi.Muted);
        _status.Margin = new Thickness(0, 2, 0, 0);
        mid.Children.Add(_status);
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        _switch = SleepUi.Switch("Sleep mode now", false, on =>
        {
            _store.SetSleepSwitch(on);
            // Refresh reads IsSleeping back instead of trusting `on`, so the switch ends up
            // showing the state the store reports.
            Refresh();
        });
        Grid.SetColumn(_switch, 2);
        grid.Children.Add(_switch);

        Content = SleepUi.Card(grid, compact
            ? new Thickness(12, 10, 14, 10)
            : new Thickness(16, 14, 18, 14));

        Refresh();

        // Polling every five seconds re-reads the state even when the store raises no
        // PropertyChanged.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Refresh();

        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                _store.PropertyChanged += OnStoreChanged;
                _subscribed = true;
            }
            _timer.Start();
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            // Detaching on unload stops the store's event from refreshing this card while it is
            // off screen.
            if (_subscribed)
            {
                _store.PropertyChanged -= OnStoreChanged;
                _subscribed = false;
            }
            _timer.Stop();
        };
    }

    private void OnStoreChanged(object? _, PropertyChangedEventArgs e)
    {
        // Refresh touches controls, so a change raised on another thread is queued to this
        // control's dispatcher.
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke(Refresh);
    }

    public void Refresh()
    {
        var on = _store.IsSleeping();
        // The switch is assigned only when its value differs from the store's state.
        if (_switch.IsChecked != on) _switch.IsChecked = on;
        _status.Text = SleepEngine.StatusLine(on, _store.SleepSchedule.Enabled);
    }
}
