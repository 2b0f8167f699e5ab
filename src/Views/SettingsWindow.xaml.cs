using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Valdemex.Controls;
using Valdemex.Services;
using Valdemex.Theme;
using Valdemex.Views.Settings;

namespace Valdemex.Views;

/// <summary>
/// Settings. The side row and the panel colour rotate together: Calendar = Indigo, Countdown =
/// Paper, Reminder = Lavender, Sleep = Sage, Appearance = Sand, Account = Sage, About = Stone.
/// The appearance switch sits in the sidebar below a hairline. The selection state of the
/// sidebar rows is exposed to automation (item status).
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// At most one settings window is open; ShowSingleton and RebuildForAppearanceChange reuse or
    /// replace it through this field.
    /// </summary>
    private static SettingsWindow? _instance;

    /// <summary>Swap the whole interface between light and dark in place: the sidebar
    /// tiles and the colour-rotated panel pages all build from IndigoTheme, so rebuilding
    /// the window is the one complete re-skin. The open tab, position and window state
    /// are kept across the rebuild.</summary>
    public static void RebuildForAppearanceChange(SettingsStore store, MeetingScheduler scheduler)
    {
        var old = _instance;
        if (old == null) return;
        var tab = old._currentTab;
        var state = old.WindowState;
        var left = old.Left;
        var top = old.Top;
        // A switch made elsewhere (the dropdown's toggle) leaves the focus where it is.
        var wasActive = old.IsActive;
        // Clearing _instance before Close matters: the old window's Closed handler only nulls
        // _instance while it still points at itself, so the new window registered next is never
        // wiped by the old one closing.
        _instance = null; old.Close();
        _instance = new SettingsWindow(store, scheduler);
        _instance.SelectTab(tab);
        // Left and Top are NaN until the window has been placed, so the saved position is only
        // reused when both are real numbers; otherwise the rebuilt window keeps CenterScreen.
        if (!double.IsNaN(left) && !double.IsNaN(top))
        {
            // The rebuild keeps the window where the user had it.
            _instance.WindowStartupLocation = WindowStartupLocation.Manual;
            _instance.Left = left;
            _instance.Top = top;
        }
        _instance.ShowActivated = wasActive;
        _instance.Show();
        // A minimized window comes back as Normal; otherwise the rebuilt window would open
        // straight to the taskbar after an appearance change.
        _instance.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
        if (wasActive) _instance.Activate();
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    private readonly SettingsStore _store;
    private SettingsWindow(SettingsStore store, MeetingScheduler scheduler)
    {
        InitializeComponent();
        _store = store;
        Title = "Valdemex";
        Background = IndigoTheme.BgBrush;
        Foreground = IndigoTheme.TextBrush;
        FontFamily = IndigoTheme.UiFamily;
        // The store and the licence service outlive this window, so both handlers are detached on
        // close; left attached, they would keep the closed window alive and keep updating it.
        Closed += (_, _) =>
        {
            _store.PropertyChanged -= OnStoreChanged;
            LicenseService.Shared.Changed -= OnLicenseChanged;
            if (ReferenceEquals(_instance, this)) _instance = null;
        };
        SourceInitialized += (_, _) => TryUseDarkTitleBar();

        StyleChrome();

        AddTab(new TabDef("Calendar", "Connect the calendars Valdemex should watch.",
            "M4,6 H20 V20 H4 Z M4,10 H20 M8,3 V7 M16,3 V7", IndigoTheme.IndigoBrush, IndigoTheme.OnIndigoBrush), new CalendarTab(store, scheduler));
        AddTab(new TabDef("Countdown", "How many seconds of heads-up do you want?",
            "M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 Z M12,7 V12 L15.5,14", IndigoTheme.PaperBrush, IndigoTheme.OnPaperBrush), new CountdownTab(store));
        AddTab(new TabDef("Reminder", "Your own alarms, with snooze and alerts.",
            "M6,17 V11 A6,6 0 0 1 18,11 V17 L20,19 H4 Z M10,21 H14", IndigoTheme.LavenderFillBrush, IndigoTheme.InkBrush), new ReminderTab(store));
        AddTab(new TabDef("Sleep mode", "Quiet hours when Valdemex stays silent.",
            "M20,14.5 A8.5,8.5 0 1 1 9.5,4 A7,7 0 0 0 20,14.5 Z", IndigoTheme.SageBrush, IndigoTheme.InkBrush), new SleepModeTab(store));
        AddTab(new TabDef("Appearance", "Pick how the countdown looks.",
            "M12,3 A9,9 0 1 0 12,21 A9,9 0 0 0 12,3 Z M12,3 V21", IndigoTheme.SandBrush, IndigoTheme.InkBrush), new AppearanceTab(store));
        AddTab(new TabDef("Account", "Sign in, your trial and your devices.",
            "M12,12 A4,4 0 1 0 12,4 A4,4 0 0 0 12,12 Z M4,21 C4,16.5 8,14 12,14 C16,14 20,16.5 20,21", IndigoTheme.SageBrush, IndigoTheme.InkBrush), new AccountTab());
        // The last tab carries no page header.
        AddTab(new TabDef("About", "Version, credits and removing Valdemex.",
            "M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 Z M12,11 V17 M12,7.4 V7.5", IndigoTheme.StoneBrush, IndigoTheme.InkBrush, HasHeader: false), new AboutTab());

        // A mask over Calendar and Reminder that asks for the user's email while the
        // licence gate is closed; the page underneath is disabled meanwhile.
        foreach (var t in new[] { "Calendar", "Reminder" })
        {
            var key = t;
            // The key is copied per iteration so each mask's text callback stays bound to its own
            // tab name.
            var mask = new LicenseMask(0, gate => MaskTexts(key, gate), null);
            // The masks are added after every page panel, so they sit above them in the PageHost
            // grid's z-order.
            PageHost.Children.Add(mask);
            _masks[key] = mask;
        }
        LicenseService.Shared.Changed += OnLicenseChanged;

        _store.PropertyChanged += OnStoreChanged;
        UpdateBadge();
        Select("Calendar");
    }

    private static (string, string) MaskTexts(string tab, LicenseGate gate)
    {
        // Text is only supplied for LicenseGate.NeedsEmail; for every other gate the pair is null.
        if (gate != LicenseGate.NeedsEmail) return (null!, null!);
        var action = tab == "Calendar" ? "connect a calendar" : "set reminders";
        return ("One quick step", "Add your email to " + action + ". It starts your free 21-day trial and lets us remind you before it ends. No credit card, no spam.");
    }

    /// <summary>
    /// Rows, pages and masks are all looked up by tab name without regard to case, matching the
    /// case-insensitive comparisons in Select and UpdateMasks.
    /// </summary>
    private readonly Dictionary<string, ChipTile> _rows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LicenseMask> _masks = new(StringComparer.OrdinalIgnoreCase);

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // Licence changes may be raised off the UI thread; the masks and pages are WPF elements
        // and must be updated on the dispatcher.
        if (Dispatcher.CheckAccess()) UpdateMasks();
        else Dispatcher.BeginInvoke(new Action(UpdateMasks));
    }

    private void UpdateMasks()
    {
        var gate = LicenseService.Shared.Gate;
        foreach (var (key, mask) in _masks)
        {
            // Only the mask of the visible tab receives the gate; every other mask gets null. A
            // page is enabled only while its mask's gate is null, so the open Calendar or Reminder
            // page stays disabled under the mask whenever a gate is present.
            LicenseGate? g = string.Equals(_currentTab, key, StringComparison.OrdinalIgnoreCase) ? gate : null;
            mask.SetGate(g);
            if (_pages.TryGetValue(key, out var page))
                page.IsEnabled = g == null;
        }
    }
    private void StyleChrome()
    {
        Sidebar.Background = IndigoTheme.SideBrush;

        SidebarTitle.Foreground = IndigoTheme.TextBrush;
        IndigoTheme.ApplyDisplay(SidebarTitle, 22, FontWeights.ExtraBold);
        AppearanceDivider.Background = IndigoTheme.LineBrush;
        // The switch is created only when the host is still empty, so running this method again
        // never builds a second switch.
        AppearanceSwitchHost.Content ??= new AppearanceSidebarSwitch(_store);
    }

    private void AddTab(TabDef def, FrameworkElement page)
    {
        page.HorizontalAlignment = HorizontalAlignment.Stretch;
        page.VerticalAlignment = VerticalAlignment.Stretch;

        // Each page is a DockPanel whose first child (when present) is its header.
        var panel = new DockPanel { LastChildFill = true, Visibility = Visibility.Collapsed };
        // The About tab passes HasHeader false, so its panel holds only the page.
        if (def.HasHeader)
        {
            var header = BuildHeader(def);
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
        }
        panel.Children.Add(page);

        PageHost.Children.Add(panel);
        _pages[def.Name] = panel;

        // Sidebar chip: a 28 px coloured tile with its glyph at 14 px. The Reminder
        // chip alone carries a count badge synced to the reminder store.
        var row = new ChipTile
        {
            CornerRadius = new CornerRadius(12), Height = 40,
            Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 0, 4),
            HoverFill = IndigoTheme.Brush(IndigoTheme.Surface, 0.5),
            SelectedFill = IndigoTheme.SurfaceBrush
        };
        row.SetAutomation(def.Name);

        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = new Grid
        {
            Width = 28, Height = 28, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        tile.Children.Add(new Border { CornerRadius = new CornerRadius(9), Background = def.Tile });
        tile.Children.Add(TabIcon(def.Icon, size: 14, stroke: def.IconBrush));
        Grid.SetColumn(tile, 0);
        grid.Children.Add(tile);

        var label = new TextBlock { Text = def.Name, Foreground = IndigoTheme.TextBrush, VerticalAlignment = VerticalAlignment.Center };
        IndigoTheme.ApplyUi(label, size: 14, weight: FontWeights.SemiBold);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // The badge fields stay null for every tab but Reminder; UpdateBadge returns early while
        // they are null.
        if (def.Name == "Reminder")
        {
            _reminderBadgeText = new TextBlock
            {
                Foreground = IndigoTheme.InkBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            IndigoTheme.ApplyUi(_reminderBadgeText, size: 12, weight: FontWeights.Bold);
            _reminderBadge = new Border
            {
                Background = IndigoTheme.LavenderFillBrush,
                CornerRadius = new CornerRadius(11), MinWidth = 22, Height = 22,
                Padding = new Thickness(3, 0, 3, 0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _reminderBadgeText,
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(_reminderBadge, 2);
            grid.Children.Add(_reminderBadge);
        }

        row.Child = grid;
        row.Clicked += () => Select(def.Name);
        _rows[def.Name] = row;
        TabList.Children.Add(row);
    }

    /// <summary>A stroke glyph, drawn with a heavier line at larger sizes.</summary>
    private static Path TabIcon(string data, double size, Brush stroke)
        => SettingsLayoutKit.Icon(data, size, stroke, null, size >= 20 ? 2 : 1.7);

    private static FrameworkElement BuildHeader(TabDef def)
    {
        // The 52 px rounded tile (16 px radius) rotated -6°, with its glyph at 26 px.
        var tile = new Grid
        {
            Width = 52, Height = 52, Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-6)
        };
        tile.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = def.Tile });
        tile.Children.Add(TabIcon(def.Icon, size: 26, stroke: def.IconBrush));

        var title = new TextBlock { Text = def.Name, Foreground = IndigoTheme.TextBrush };
        IndigoTheme.ApplyDisplay(title, size: 32, weight: FontWeights.ExtraBold);
        var subtitle = new TextBlock { Text = def.Subtitle, Foreground = IndigoTheme.MutedBrush, TextWrapping = TextWrapping.Wrap };
        IndigoTheme.ApplyUi(subtitle, size: 14, weight: FontWeights.Medium);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(title);
        texts.Children.Add(subtitle);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Margin = new Thickness(28, 12, 28, 14);
        row.Children.Add(tile);
        row.Children.Add(texts);
        return row;
    }

    private TextBlock? _reminderBadgeText;

    private Border? _reminderBadge;
    private string _currentTab = "Calendar";

    private void Select(string name)
    {
        // An unknown name falls back to Calendar, so exactly one page is always visible and one
        // row selected.
        if (!_rows.ContainsKey(name)) name = "Calendar";
        _currentTab = name;
        foreach (var (key, panel) in _pages)
            panel.Visibility = string.Equals(key, name, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (key, row) in _rows)
        {
            var sel = string.Equals(key, name, StringComparison.OrdinalIgnoreCase);
            row.IsSelected = sel;
            // Automation tools read the selection from ItemStatus; unselected rows get an empty
            // status.
            AutomationProperties.SetItemStatus(row, sel ? "selected" : "");
        }
        // The masks depend on _currentTab, so they are refreshed after every tab change.
        UpdateMasks();
    }

    /// <summary>Select the named tab (e.g. "Reminder"), or Calendar when it is unknown or empty.</summary>
    private void SelectTab(string? tab)
    {
        // The null check covers the dictionary lookup, which throws on a null key.
        if (!string.IsNullOrEmpty(tab) && _rows.ContainsKey(tab)) Select(tab!);
        else Select("Calendar");
    }

    private void UpdateBadge()
    {
        if (_reminderBadge == null || _reminderBadgeText == null) return;
        var count = 0;
        // Any failure reading the reminders is shown as zero, which hides the badge.
        try { count = _store.Reminders.Count; } catch { count = 0; }
        _reminderBadgeText.Text = count.ToString();
        // A count of 0 hides the badge entirely; 3 reminders shows "3".
        _reminderBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so it refreshes the
        // badge too; any other named property is ignored.
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != nameof(SettingsStore.Reminders)) return;
        // Store changes may arrive from another thread, so the badge is updated on the dispatcher.
        if (Dispatcher.CheckAccess()) UpdateBadge();
        else Dispatcher.BeginInvoke(new Action(UpdateBadge));
    }

    /// <summary>Opens (or raises) the singleton window on the named tab. <paramref name="tab"/>
    /// is the tab name, e.g. "Reminder"; null/empty selects Calendar.</summary>
    public static void ShowSingleton(SettingsStore store, MeetingScheduler scheduler, string? tab = null)
    {
        if (_instance == null)
        {
            _instance = new SettingsWindow(store, scheduler);
            _instance.SelectTab(tab);
            _instance.Show();
        }
        else
        {
            _instance.SelectTab(tab);
            // Show alone leaves a minimized window minimized, so it is restored first.
            if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            _instance.Show();
        }
        // Windows may not raise an app window on a plain activation (focus stealing
        // prevention), so a momentary Topmost toggle brings the window to the front.
        _instance.Activate();
        // Setting Topmost true then false leaves the window in normal z-order while lifting it to
        // the front once.
        _instance.Topmost = true;
        _instance.Topmost = false;
        _instance.Focus();
    }

    /// <summary>Ask DWM for the dark title bar to match (DWMWA_USE_IMMERSIVE_DARK_MODE).</summary>
    private void TryUseDarkTitleBar()
    {
        try
        {
            // This runs on SourceInitialized, the first point at which the window has a native
            // handle.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var on = IndigoTheme.Mode == Models.AppearanceMode.Dark ? 1 : 0; // BOOL: dark in Dark mode alone
            // 20 is the value on Windows 10 20H1+/11; 19 the older builds.
            if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
        }
        catch { /* cosmetic only */ }
    }

    /// <summary>
    /// Name is both the displayed label and the lookup key for rows, pages and masks.
    /// </summary>
    private sealed record TabDef(string Name, string Subtitle, string Icon, Brush Tile, Brush IconBrush, bool HasHeader = true);
}
