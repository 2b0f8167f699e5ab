/*
 * Builds and runs the tray popover. It lists today's upcoming meetings with a live countdown to
 * the next one, a seven-day pager, reminders, sleep mode, and license and update banners. The
 * constructor builds a fixed skeleton of content hosts once and then fills them through Rebuild.
 * Rebuild runs on a one-second DispatcherTimer and on scheduler, settings, license and update
 * events. Each full build writes a signature string of its inputs, so a tick with an unchanged
 * signature only rewrites the countdown text in place. ShowNear places the window next to the
 * taskbar on the monitor under the cursor, and PlaceFinal keeps it there as the content resizes.
 * Closing the window stops the timer and detaches every event handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Valdemex;
using Valdemex.Controls;
using Valdemex.Models;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Views
{
    using Valdemex.Views.Dropdown;
    public partial class DropdownWindow : Window
    {
        /// <summary>
        /// Tooltip text shared by the skip button on the next-meeting card and the skip button on
        /// each meeting row.
        /// </summary>
        private static readonly string SkipTip = "Skip in Valdemex — hides this meeting and stops its countdown. Your calendar isn't changed.";

        private readonly Border _nextHost = new();
        private readonly StackPanel _othersHost = new();
        private readonly StackPanel _reminderListHost = new();
        private readonly Border _sleepBannerHost = new();
        private readonly Border _licenseBannerHost = new();
        private readonly Border _updateBannerHost = new();
        private readonly StackPanel _pagerHost = new();
        private readonly StackPanel _scheduleHost = new();
        private readonly Border _planChip = new();
        /// <summary>
        /// Key of the license banner that is currently built ("headline|detail", or empty for
        /// none); UpdateLicenseBanner rebuilds the banner only when this key changes.
        /// </summary>
        private string _bannerKey = "";
        /// <summary>
        /// The update object the banner was last built for; compared against
        /// UpdateService.Shared.Available to skip rebuilding an identical banner.
        /// </summary>
        private UpdateInfo? _shownUpdate;
        private readonly Border _reminderTileHost = new();
        private readonly Border _composerHost = new();
        private TextBlock _statusText = new();
        private TextBlock? _planChipText;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Overlay shown over the content while the license service reports a gate; its state is
        /// set in UpdateLicense and cleared on theme rebuilds.
        /// </summary>
        private LicenseMask? _gateMask;
        private TextBlock? _bigText;
        private TextBlock? _unitText;
        private TextBlock? _countdownSpoken;
        private Button? _calendarButton;
        private CheckBox? _sleepSwitch;
        private TextBlock? _sleepSummary;
        private Button? _sleepTextButton;
        /// <summary>
        /// Today's remaining meetings from the latest Rebuild, sorted by start; index 0 drives the
        /// countdown, and the remaining entries feed the "others" list on the Today page.
        /// </summary>
        private List<Meeting> _todays = new();
        /// <summary>
        /// Pager position in days from today, kept between 0 and PagerDays - 1 (0 to 6) by the
        /// chevron handler; 0 means the Today page with the next-meeting card.
        /// </summary>
        private int _dayOffset;
        /// <summary>
        /// Whether the meeting list shows every entry or only the first two; every chevron click
        /// resets it to false.
        /// </summary>
        private bool _showAll;
        private const int PagerDays = 7;
        /// <summary>
        /// Signature of the inputs used by the last full build; clearing it to "" makes the next
        /// comparison in Rebuild fail, which forces a full build.
        /// </summary>
        private string _signature = "";
        /// <summary>
        /// True while the reminder editor occupies the composer host; set by ShowComposer and
        /// cleared by ShowAddReminderButton.
        /// </summary>
        private bool _composerOpen;
        /// <summary>
        /// Set once by Unsubscribe; queued callbacks and OnUi check it so that work arriving after
        /// close does nothing.
        /// </summary>
        private bool _unsubscribed;

        // Placement
        private ScreenInfo? _screen;
        /// <summary>
        /// Cursor position in physical pixels from ShowNear; PlaceFinal centers the card on it
        /// along the taskbar edge.
        /// </summary>
        private int _cursorX;
        private int _cursorY;
        private TaskbarEdge _edge = TaskbarEdge.Bottom;
        /// <summary>
        /// Becomes true only after ShowNear has shown and measured the window; until then the
        /// SizeChanged handler's call to PlaceFinal returns early.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// Win32 SetWindowPos flags: keep the current size, keep the z-order, and do not activate,
        /// so each call only moves the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Win32 SetWindowPos, used to move the window in physical pixels and avoid the DIP
        /// conversion that WPF's Left and Top would need.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Construction order matters: the skeleton must exist before Rebuild, because Rebuild
        /// fills its hosts and touches fields such as _statusText, _sleepSwitch and _calendarButton
        /// that BuildSkeleton and its helpers create.
        /// </summary>
        public DropdownWindow()
        {
            InitializeComponent();
            FontFamily = IndigoTheme.UiMedium;
            FontSize = 13;
            Foreground = IndigoTheme.TextBrush;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            Card.Background = IndigoTheme.BgBrush;
            Card.BorderBrush = IndigoTheme.LineBrush;
            Card.CornerRadius = new CornerRadius(24);
            // The mask's "not now" action tells the license service to dismiss the welcome;
            // UpdateLicense later drops the NeedsEmail gate once WelcomeDismissed is set.
            _gateMask = new LicenseMask(23, onNotNow: () => LicenseService.Shared.DismissWelcome());
            GateHost.Children.Add(_gateMask);
            // The static sections (header, pager chrome, action bar) never
            // change once built. Build them once here; every later rebuild
            // recreates only the content hosts they live in.
            BuildSkeleton();
            Rebuild(force: true);
            // The composer host starts with the dashed "Add a reminder" button; Rebuild never
            // touches this host, so an open editor survives the one-second rebuilds.
            ShowAddReminderButton();

            PreviewKeyDown += (_, e) =>
            {
                // Escape closes the popover.
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
            // Losing activation closes the popover, as a flyout does; the IsVisible check avoids
            // calling Close on a window that is not showing.
            Deactivated += (_, _) => { if (IsVisible) Close(); };
            // Content height changes on rebuilds (banners, "See more", the composer), so the
            // window is placed again to stay anchored to the taskbar edge.
            SizeChanged += (_, _) => PlaceFinal();
            Closed += (_, _) => Unsubscribe();

            // One-second tick; most ticks end in UpdateCountdown because the signature is
            // unchanged, and the full rebuild happens only when an input changed.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => Rebuild(force: false);
            _timer.Start();

            // Every handler subscribed here is removed in Unsubscribe, which keeps the two lists
            // matched; a new subscription needs a matching removal there.
            App.Scheduler.Calendar.MeetingsChanged += OnDataChanged;
            App.Scheduler.NextMeetingChanged += OnDataChanged;
            App.Settings.PropertyChanged += OnSettingsChanged;
            App.Settings.AppearanceModeChanged += OnAppearanceChanged;
            LicenseService.Shared.Changed += OnLicenseChanged;
            UpdateService.Shared.Changed += OnUpdateChanged;
        }

        /// <summary>
        /// Service events can arrive on any thread, so both handlers go through OnUi to run on this
        /// window's dispatcher.
        /// </summary>
        private void OnUpdateChanged() => OnUi(UpdateUpdateBanner);

        private void OnLicenseChanged(object? sender, EventArgs e) => OnUi(UpdateLicense);

        // The service subscriptions and the timer are released explicitly
        // when the window closes, so a closed window stops reacting.
        private void Unsubscribe()
        {
            // Closed can only fire once, but the guard keeps a second call from stopping the timer
            // or unsubscribing again.
            if (_unsubscribed) return;
            _unsubscribed = true;
            _timer.Stop();
            App.Scheduler.Calendar.MeetingsChanged -= OnDataChanged;
            App.Scheduler.NextMeetingChanged -= OnDataChanged;
            App.Settings.PropertyChanged -= OnSettingsChanged;
            App.Settings.AppearanceModeChanged -= OnAppearanceChanged;
            LicenseService.Shared.Changed -= OnLicenseChanged;
            UpdateService.Shared.Changed -= OnUpdateChanged;
        }

        /// <summary>
        /// A theme change rebuilds the whole tree, because the brushes are read from IndigoTheme at
        /// build time and would otherwise keep the old colours.
        /// </summary>
        private void OnAppearanceChanged(object? sender, AppearanceMode mode)
        {
            if (_unsubscribed) return;
            // The rebuild is queued at Background priority, so the settings change that raised the
            // event can finish first; _unsubscribed is checked again inside because the window may
            // close before the queued work runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (_unsubscribed) return;
                try
                {
                    // The banner hosts are static and persistent; detach them
                    // along with the rest before clearing, and drop the
                    // gate-mask state that still belongs to the old theme.
                    ContentHost.Children.Clear();
                    // Clearing these caches forces new builds: the empty signature makes Rebuild
                    // build fully, the empty banner key and null update let both banners rebuild,
                    // and the gate mask is reset before UpdateLicense sets it again.
                    _signature = "";
                    _bannerKey = "";
                    _shownUpdate = null;
                    _gateMask?.SetGate(null);
                    BuildSkeleton();
                    Rebuild(force: true);
                    ShowAddReminderButton();
                }
                catch (Exception ex) { AppLog.Write("dropdown: appearance rebuild failed", ex); }
            }));
        }

        /// <summary>
        /// Meeting, next-meeting and settings changes take the non-forced path; if the signature is
        /// unchanged, only the countdown updates.
        /// </summary>
        private void OnDataChanged(object? sender, EventArgs e) => OnUi(() => Rebuild(force: false));
        private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => OnUi(() => Rebuild(force: false));

        /// <summary>
        /// Runs the action directly when already on the UI thread, otherwise queues it with
        /// BeginInvoke; after Unsubscribe it drops the action.
        /// </summary>
        private void OnUi(Action action)
        {
            if (_unsubscribed) return;                 // window is dead; don't resurrect it
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        // An element can have only one parent. Detach it from whatever the
        // previous build left it in before adding it again.
        private static void Detach(FrameworkElement element)
        {
            // Covers the three WPF parent kinds used here: panels hold children in a collection,
            // decorators such as Border hold one Child, and content controls hold Content. Any
            // other parent is left as it is.
            switch (element.Parent)
            {
                case Panel panel: panel.Children.Remove(element); break;
                case Decorator decorator: decorator.Child = null; break;
                case ContentControl content: content.Content = null; break;
            }
        }

        // ---- Static skeleton (built once) ----

        private void BuildSkeleton()
        {
            // The persistent hosts may still sit in the tree of an earlier build (for example
            // after a theme change cleared ContentHost), so each one is detached before it is
            // added again; adding an element that already has a parent throws.
            foreach (FrameworkElement element in
                     new FrameworkElement[] { _licenseBannerHost, _updateBannerHost, _sleepBannerHost, _pagerHost, _scheduleHost,
                                              _nextHost, _othersHost, _reminderTileHost,
                                              _reminderListHost, _composerHost })
                Detach(element);
            // Order of children here is the visual order from top to bottom: header, license
            // banner, update banner, sleep banner, pager, next card, others, schedule button,
            // reminder and sleep tiles, reminder list, composer, action bar, status line.
            ContentHost.Margin = new Thickness(12);
            ContentHost.Children.Add(BuildHeader());
            ContentHost.Children.Add(_licenseBannerHost);
            ContentHost.Children.Add(_updateBannerHost);
            ContentHost.Children.Add(_sleepBannerHost);
            _pagerHost.Margin = new Thickness(0, 10, 0, 0);
            ContentHost.Children.Add(_pagerHost);
            _nextHost.Margin = new Thickness(0, 10, 0, 0);
            ContentHost.Children.Add(_nextHost);
            ContentHost.Children.Add(_othersHost);
            _scheduleHost.Margin = new Thickness(0, 10, 0, 0);
            ContentHost.Children.Add(_scheduleHost);
            // Two equal star columns around a 10px gutter: the reminder tile stays in column 0 and
            // the sleep tile goes in column 2, so each tile takes half of the remaining width.
            var tileRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tileRow.Children.Add(_reminderTileHost);
            var sleepTile = BuildSleepTile();
            Grid.SetColumn(sleepTile, 2);
            tileRow.Children.Add(sleepTile);
            ContentHost.Children.Add(tileRow);
            ContentHost.Children.Add(_reminderListHost);
            _composerHost.Margin = new Thickness(0, 10, 0, 0);
            ContentHost.Children.Add(_composerHost);
            ContentHost.Children.Add(BuildActionBar());
            // _statusText is replaced on every skeleton build, which is why it is not readonly;
            // UpdateStatusLine writes to whichever instance is current.
            _statusText = IndigoTheme.UiText("", 11.5, FontWeights.SemiBold, IndigoTheme.MutedBrush);
            _statusText.HorizontalAlignment = HorizontalAlignment.Center;
            _statusText.TextAlignment = TextAlignment.Center;
            _statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            _statusText.Margin = new Thickness(0, 10, 0, 2);
            ContentHost.Children.Add(_statusText);
        }

        /// <summary>
        /// Three columns: the logo at its natural width, the title filling the middle, and the plan
        /// chip plus theme toggle at their natural width on the right.
        /// </summary>
        private UIElement BuildHeader()
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var logo = new ValdemexLogoTile(32, rotation: -8) { VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(logo);
            var title = IndigoTheme.DisplayText("Valdemex", 19, FontWeights.ExtraBold, IndigoTheme.TextBrush);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(10, 0, 0, 0);
            title.TextWrapping = TextWrapping.NoWrap;
            title.TextTrimming = TextTrimming.None;
            Grid.SetColumn(title, 1);
            g.Children.Add(title);
            // Plan chip + theme toggle, grouped at the trailing side.
            Detach(_planChip);
            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Design: the plan chip is a flat ink-tinted pill with no border.
            _planChipText = IndigoTheme.UiText("", 11, FontWeights.Bold, IndigoTheme.MutedBrush);
            _planChip.Background = IndigoTheme.LineBrush;
            _planChip.CornerRadius = new CornerRadius(10);
            _planChip.Padding = new Thickness(9, 3, 9, 3);
            _planChip.VerticalAlignment = VerticalAlignment.Center;
            _planChip.Child = _planChipText;
            controls.Children.Add(_planChip);
            controls.Children.Add(new AppearanceToggleButton(App.Settings) { Margin = new Thickness(8, 0, 0, 0) });
            Grid.SetColumn(controls, 2);
            g.Children.Add(controls);
            // The chip's text and visibility come from the license state, so they are set right
            // away rather than waiting for the next UpdateLicense.
            UpdatePlanChip();
            return g;
        }

        // The sleep control is deliberately peripheral. Primary: a focusable
        // switch that changes sleep now. Secondary: a text button that opens
        // the Settings section where a schedule is set; its summary line says
        // what sleep mode is doing.
        private UIElement BuildSleepTile()
        {
            // Three rows: a fixed 22px top row for the moon and switch, a star row that absorbs
            // extra height, and an auto row at the bottom for the text button.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var top = new Grid { Height = 22 };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var moon = DropdownParts.Glyph(SleepUi.GlyphMoon, 20, IndigoTheme.InkBrush);
            moon.HorizontalAlignment = HorizontalAlignment.Left;
            top.Children.Add(moon);
            // The switch is a CheckBox whose IsChecked mirrors IsSleeping; UpdateSleepTile writes
            // it back only when it differs, so the rebuild does not fight the user's click.
            _sleepSwitch = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Focusable = true, Cursor = Cursors.Hand, ToolTip = "Sleep mode now" };
            // Ink dot + ivory track (design).
            if (Application.Current?.TryFindResource("ValdemexSwitchOnTile") is Style sleepStyle) _sleepSwitch.Style = sleepStyle;
            AutomationProperties.SetName(_sleepSwitch, "Sleep mode now");
            // The click handler writes the new state to settings and refreshes the tile right away
            // instead of waiting for the settings event or the next tick.
            _sleepSwitch.Click += (_, _) =>
            {
                App.Settings.SetSleepSwitch(_sleepSwitch.IsChecked == true, null);
                UpdateSleepTile();
            };
            Grid.SetColumn(_sleepSwitch, 2);
            top.Children.Add(_sleepSwitch);
            grid.Children.Add(top);

            var text = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
            text.Children.Add(IndigoTheme.UiText("Sleep mode", 13, FontWeights.Bold, IndigoTheme.InkBrush));
            _sleepSummary = IndigoTheme.UiText("", 12, FontWeights.SemiBold, IndigoTheme.InkBrush);
            _sleepSummary.TextTrimming = TextTrimming.CharacterEllipsis;
            _sleepSummary.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(_sleepSummary);
            // Clicking the summary closes the popover before opening Settings, so the flyout does
            // not stay open behind the Settings window.
            _sleepTextButton = DropdownParts.Flat(text, accessibleName: "Schedule sleep mode", tooltip: "Open Settings on the Sleep mode tab",
                cornerRadius: 8, background: Brushes.Transparent, onClick: () =>
            {
                Close();
                App.Tray.OpenSleepModeSettings();
            });
            // Design: the tile is top-heavy, with roomy space below the status.
            _sleepTextButton.VerticalAlignment = VerticalAlignment.Bottom;
            _sleepTextButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            Grid.SetRow(_sleepTextButton, 2);
            grid.Children.Add(_sleepTextButton);

            return new Border { Background = IndigoTheme.SageBrush, CornerRadius = new CornerRadius(20), Padding = new Thickness(14), MinHeight = 96, Child = grid };
        }

        /// <summary>
        /// Column widths alternate: even indexes are star columns for the buttons and odd indexes
        /// are 6px gaps, giving columns 0, 2, 4 and 6 to the four buttons.
        /// </summary>
        private UIElement BuildActionBar()
        {
            // Seven columns: four equal buttons with a 6px gutter between them.
            var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            for (var i = 0; i < 7; i++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(6) });
            // globe is declared before it is assigned so its own click lambda can pass the button
            // as the menu anchor; the lambda runs only after the assignment.
            Button? globe = null;
            globe = ActionButton("\uE774", "Language", IndigoTheme.SurfaceBrush, IndigoTheme.TextBrush, () => ShowLanguageMenu(globe!));
            // The refresh button is kept in a field so Rebuild can disable it when no calendar
            // URLs are configured.
            _calendarButton = ActionButton("\uE72C", "Refresh calendar now", IndigoTheme.SurfaceBrush, IndigoTheme.TextBrush,
                () => App.Scheduler.RefreshNow());
            var settings = ActionButton("\uE713", "Settings", IndigoTheme.PaperBrush, IndigoTheme.OnPaperBrush, () =>
            {
                Close();
                App.Tray.OpenSettings(null);
            });
            var quit = ActionButton("\uE7E8", "Quit Valdemex", IndigoTheme.SurfaceBrush, IndigoTheme.QuitBrush, () =>
            {
                Close();
                Application.Current.Shutdown();
            });
            // Button i goes into column i * 2, so the buttons land in columns 0, 2, 4 and 6,
            // skipping the gutter columns.
            Button[] cells = { globe, _calendarButton, settings, quit };
            for (var i = 0; i < cells.Length; i++)
            {
                Grid.SetColumn(cells[i], i * 2);
                row.Children.Add(cells[i]);
            }
            return row;
        }

        /// <summary>
        /// Builds the language menu on each click, anchored above the globe button, and opens it at
        /// once.
        /// </summary>
        private void ShowLanguageMenu(Button anchor)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = anchor,
                // Open above the button.
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top
            };
            // The empty code stands for "System default", and each language from Loc.All follows
            // after a separator, labeled by its native name.
            Item(Loc.T("System default"), "");
            menu.Items.Add(new Separator());
            foreach (var language in Loc.All) Item(language.NativeName, language.Code);
            menu.IsOpen = true;

            // Marks the entry whose code equals the stored Language setting; IsCheckable is false,
            // so clicking does not toggle the check, and the click only changes the language.
            void Item(string header, string code)
            {
                var item = new MenuItem { Header = header, IsCheckable = false };
                if (App.Settings.Language == code) item.IsChecked = true;
                item.Click += (_, _) => ChangeLanguage(code);
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Saving the setting, flushing it, closing and then shutting down means the relaunched
        /// process starts with the new language already stored.
        /// </summary>
        private void ChangeLanguage(string code)
        {
            App.Settings.Language = code;
            App.Settings.Flush();        // don't lose the pick to the shutdown race
            Close();
            // Relaunch so every string picks up the new language. The delayed
            // start lets the single-instance mutex release before the new
            // process boots (a direct start would see itself as a duplicate).
            try
            {
                // cmd waits two seconds with timeout /t 2 /nobreak, then start "" launches the
                // same executable with --relaunched; the process has no window. If ProcessPath is
                // empty, the app only shuts down.
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    Process.Start(new ProcessStartInfo("cmd.exe",
                        $"/c timeout /t 2 /nobreak >nul & start \"\" \"{exe}\" --relaunched")
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Exception ex) { AppLog.Write("relaunch failed", ex); }
            Application.Current.Shutdown();
        }

        // Action-bar button: a glyph on a flat fill.
        private static Button ActionButton(string glyph, string label, Brush fill, Brush iconBrush, Action click)
        {
            var icon = DropdownParts.Glyph(glyph, 16, iconBrush);
            icon.FontWeight = FontWeights.SemiBold;
            // The label is used both as the accessible name and as the tooltip; the hover fill is
            // the base fill lightened by 0.06.
            var button = DropdownParts.Flat(icon, label, label, 14, fill,
                DropdownParts.Lighten(fill, 0.06), click, null, 0, null, true);
            button.Height = 42;
            return button;
        }

        // ---- Data ----

        private static List<Meeting> TodaysUpcomingMeetings()
        {
            // The window runs from just after now up to 23:59:59 today. A meeting that starts
            // exactly now is excluded (Start > now), as are dismissed and declined meetings.
            var now = DateTime.Now;
            var endOfToday = now.Date.AddDays(1).AddSeconds(-1);
            return App.Scheduler.Calendar.Meetings
                .Where(m => m.Start > now && m.Start <= endOfToday && !App.Settings.IsDismissed(m.Id) && m.Participation != ParticipationStatus.Declined)
                .OrderBy(m => m.Start)
                .ToList();
        }

        /// <summary>
        /// Returns one string made of three "##"-separated parts: the shown meetings, the
        /// reminders, and the view and sleep settings. Rebuild compares it with _signature to
        /// decide between a full build and a countdown-only update.
        /// </summary>
        private string BuildSignature(List<Meeting> todays, List<Reminder> reminders)
        {
            var settings = App.Settings;
            // The signature lists every input that changes the tree. When it matches the last
            // build, the 1Hz tick only updates the countdown text. DateTime.Today is included so
            // the first tick after midnight rebuilds with the new day's lists even if no meeting
            // data changed. On another day of the pager, that day's meetings are listed too.
            var shown = _dayOffset == 0 ? todays : todays.Concat(MeetingsForDay(_dayOffset));
            // Only fields that the built tree displays or depends on are listed; for reminders the
            // LaterTimes count is used, not its contents. A change to a field left out here
            // reaches the screen only at the next forced build or the next change to a listed
            // field.
            return $"{string.Join(";", shown.Select(x => $"{x.Id}|{x.Start.Ticks}|{x.Title}|{x.MeetingUrl}|{x.CalendarName}|{x.IsRecurring}"))}##" +
                   $"{string.Join(";", reminders.Select(x => $"{x.Id}|{x.Title}|{x.FireDate.Ticks}|{x.RepeatRule}|{x.LaterTimes.Count}|{string.Join(",", x.RepeatDays)}"))}##" +
                   $"{_showAll}|{_dayOffset}|{settings.IsPaused}|{settings.IsSleeping()}|{SleepSignature(settings.SleepSchedule)}|{settings.SleepAllowReminderAlarms}|{settings.CountdownSeconds}|{settings.CalendarUrls.Count}|{DateTime.Today.Ticks}";
        }

        /// <summary>
        /// Concatenates every schedule field and each custom day's slot starts and ends, so any
        /// edit to the sleep schedule changes the signature and triggers a rebuild.
        /// </summary>
        private static string SleepSignature(SleepSchedule schedule)
            => $"{schedule.Enabled}{schedule.Repeat}{schedule.Date}{schedule.Start}{schedule.End}{schedule.SuppressedUntil}" +
               string.Join(";", schedule.CustomSlots.Select(day => string.Join(",", day.Select(slot => slot.Start + slot.End))));

        /// <summary>
        /// force is true for user actions and theme changes that must rebuild even when the inputs
        /// look unchanged; the timer and data events pass false.
        /// </summary>
        private void Rebuild(bool force)
        {
            List<Meeting> todays;
            List<Reminder> reminders;
            try
            {
                // Both reads are taken before anything is built; if either throws, the method
                // returns and the window keeps what it showed last.
                todays = TodaysUpcomingMeetings();
                reminders = App.Settings.Reminders.ToList();
            }
            catch
            {
                return;                  // transient read/parse race — keep current content
            }

            // Entitlement first: the gate overlay changes what every later
            // build step may do (isEnabled at least).
            UpdateLicense();

            // The signature is built before _todays is replaced, but from the fresh lists, and
            // _todays is updated even on the countdown-only path so UpdateCountdown sees the
            // current first meeting.
            var sig = BuildSignature(todays, reminders);
            _todays = todays;

            // The countdown ticks every second; don't churn the whole tree for
            // that. Only update the digits in place.
            if (!force && sig == _signature)
            {
                UpdateCountdown();
                return;
            }
            // The signature is stored before the build steps run, so an exception in a later step
            // does not cause a full rebuild on every tick until the data changes again.
            _signature = sig;

            // UpdateStatusLine reads _todays, so it must run after the assignment above;
            // BuildNextCard and BuildOthers read _dayOffset and _showAll too.
            UpdateStatusLine();
            UpdateSleepBanner();
            UpdateSleepTile();
            // Refreshing the calendar is pointless with no feeds, so the button is disabled while
            // CalendarUrls is empty.
            if (_calendarButton != null) DropdownParts.SetEnabled(_calendarButton, App.Settings.CalendarUrls.Count > 0);
            BuildPager();
            BuildNextCard();
            BuildOthers();
            BuildScheduleButton();
            BuildReminderTile(reminders);
            BuildReminderList(reminders);
        }

        // Sand band shown while sleep mode is on, with a "Turn off" button.
        private void UpdateSleepBanner()
        {
            // When sleep is off, the banner host is emptied, collapsed and its top margin removed,
            // so it leaves no gap in the stack.
            if (!App.Settings.IsSleeping())
            {
                _sleepBannerHost.Child = null;
                _sleepBannerHost.Visibility = Visibility.Collapsed;
                _sleepBannerHost.Margin = new Thickness(0);
                return;
            }
            var headlineText = "Sleep mode is on";
            // The end time is shown only when sleep is not a manual pause and the schedule gives
            // an end; otherwise the plain headline stays.
            if (!App.Settings.IsPaused && App.Settings.ScheduledSleepEnd(null) is DateTime end)
                headlineText = Loc.T("Sleeping until %@", end.ToString("t"));

            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var moon = AppearanceToggleButton.MoonGlyph(IndigoTheme.InkBrush, 17, -18);
            moon.VerticalAlignment = VerticalAlignment.Center;
            moon.Margin = new Thickness(0, 0, 10, 0);
            inner.Children.Add(moon);
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var headline = IndigoTheme.UiText(headlineText, 13, FontWeights.Bold, IndigoTheme.InkBrush);
            headline.TextWrapping = TextWrapping.NoWrap;
            headline.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(headline);
            var detail = IndigoTheme.UiText("Meeting countdowns are off", 11.5, FontWeights.SemiBold, IndigoTheme.InkBrush);
            detail.Opacity = 0.75;
            detail.TextWrapping = TextWrapping.NoWrap;
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(detail);
            Grid.SetColumn(labels, 1);
            inner.Children.Add(labels);
            // The Turn off button uses the ink colour at alpha 18, 36 and 89 out of 255, about 7%,
            // 14% and 35%, for the fill, the hover fill and the outline.
            var ink = IndigoTheme.Ink;
            var turnOffLabel = IndigoTheme.UiText("Turn off", 12, FontWeights.Bold, IndigoTheme.InkBrush);
            turnOffLabel.HorizontalAlignment = HorizontalAlignment.Center;
            turnOffLabel.VerticalAlignment = VerticalAlignment.Center;
            // A failure while turning sleep off is logged rather than thrown out of the click
            // handler; the banner then goes away on the rebuild that follows the settings change.
            var turnOff = DropdownParts.Flat(turnOffLabel, "Turn off Sleep mode", "Turn off Sleep mode so meeting countdowns run again.", 14,
                new SolidColorBrush(Color.FromArgb(18, ink.R, ink.G, ink.B)),
                new SolidColorBrush(Color.FromArgb(36, ink.R, ink.G, ink.B)), () =>
                {
                    try { App.Settings.SetSleepSwitch(false, null); }
                    catch (Exception ex) { AppLog.Write("dropdown: turn off sleep failed", ex); }
                },
                new SolidColorBrush(Color.FromArgb(89, ink.R, ink.G, ink.B)), 1, new Thickness(12, 0, 12, 0), false);
            turnOff.Height = 28;
            turnOff.MinWidth = 66;
            turnOff.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(turnOff, 2);
            inner.Children.Add(turnOff);
            _sleepBannerHost.Background = IndigoTheme.SandBrush;
            _sleepBannerHost.CornerRadius = new CornerRadius(20);
            _sleepBannerHost.Padding = new Thickness(14, 10, 14, 10);
            _sleepBannerHost.Margin = new Thickness(0, 10, 0, 0);
            _sleepBannerHost.Visibility = Visibility.Visible;
            _sleepBannerHost.Child = inner;
        }

        /// <summary>
        /// Precedence: a manual pause first, then a scheduled sleep end, then "Watching your
        /// calendar" when no meetings remain today, and otherwise the countdown warning length, for
        /// example "On — " plus the short label for CountdownSeconds.
        /// </summary>
        private void UpdateStatusLine()
        {
            if (App.Settings.IsPaused)
            {
                _statusText.Text = "Sleep mode is on";
                return;
            }
            if (App.Settings.ScheduledSleepEnd(null) is DateTime end)
            {
                _statusText.Text = Loc.T("Sleeping until %@", end.ToString("t"));
                return;
            }
            if (_todays.Count == 0)
            {
                _statusText.Text = "Watching your calendar";
                return;
            }
            _statusText.Text = "On — " + CountdownFormat.ShortLabel(App.Settings.CountdownSeconds) + " warning";
        }

        /// <summary>
        /// While sleeping, shows "Until" with a time only for scheduled sleep with a known end;
        /// while awake, daily and weekly schedules show their start–end range, and any other
        /// schedule uses SleepEngine.ScheduleBrief.
        /// </summary>
        private static string SleepTileSummary()
        {
            if (App.Settings.IsSleeping())
            {
                var end = App.Settings.ScheduledSleepEnd(null);
                if (!App.Settings.IsPaused && end is DateTime until)
                    return Loc.T("Until %@", until.ToString("t", CultureInfo.CurrentCulture));
                return "On now";
            }
            var schedule = App.Settings.SleepSchedule;
            if (schedule.Enabled && (schedule.Repeat == SleepRepeat.Daily || schedule.Repeat == SleepRepeat.Weekly))
                return SleepEngine.TimeText(schedule.Start, null) + " – " + SleepEngine.TimeText(schedule.End, null);
            return SleepEngine.ScheduleBrief(schedule, null);
        }

        /// <summary>
        /// Each widget is checked for null because the tile may not be built yet; the help text
        /// repeats the schedule brief so screen readers hear it along with the button's name.
        /// </summary>
        private void UpdateSleepTile()
        {
            if (_sleepSwitch != null)
            {
                var sleeping = App.Settings.IsSleeping();
                // Assigning IsChecked only when it differs avoids raising a change while the user
                // is still interacting with the switch.
                if (_sleepSwitch.IsChecked != sleeping) _sleepSwitch.IsChecked = sleeping;
            }
            if (_sleepSummary != null) _sleepSummary.Text = SleepTileSummary();
            if (_sleepTextButton != null)
                AutomationProperties.SetHelpText(_sleepTextButton,
                    SleepEngine.ScheduleBrief(App.Settings.SleepSchedule, null) + ". Opens Settings on the Sleep mode tab");
        }

        // 1Hz tick path: in-place text update only (no tree rebuild).
        private void UpdateCountdown()
        {
            // Uses _todays[0], the earliest remaining meeting. With nothing left today, the card
            // shows no digits and the method returns.
            if (_todays.Count == 0) return;
            var now = DateTime.Now;
            // DropdownFormat splits the remaining time into large digits and a unit label; an
            // empty unit collapses the unit's slot. Each text is assigned only when it changed, to
            // avoid needless relayout every second.
            var (big, unit) = DropdownFormat.CountdownParts(_todays[0].Start - now);
            if (_bigText != null && _bigText.Text != big) _bigText.Text = big;
            if (_unitText != null)
            {
                if (_unitText.Text != unit) _unitText.Text = unit;
                // An empty unit collapses its slot.
                _unitText.Visibility = unit.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_countdownSpoken != null)
                AutomationProperties.SetName(_countdownSpoken, NextMeetingHeadline(now));
        }

        // Screen readers get the countdown as a full sentence ("Next meeting
        // in a minute") rather than the bare digits.
        private string NextMeetingHeadline(DateTime now)
        {
            // A meeting whose start has already passed reads "starting now" instead of a negative
            // duration.
            if (_todays.Count == 0) return "Next meeting";
            var remaining = _todays[0].Start - now;
            return remaining <= TimeSpan.Zero ? "Next meeting — starting now" : Loc.T("Next meeting in %@", DropdownFormat.RelativeDuration(remaining));
        }

        /// <summary>
        /// Rebuilds the indigo next-meeting card for _todays[0], or a muted "No more meetings
        /// today" panel, and hides the card on any day other than today.
        /// </summary>
        private void BuildNextCard()
        {
            // The countdown references are cleared first, so the one-second tick cannot write into
            // text blocks from a card that is no longer shown.
            _bigText = null;
            _unitText = null;
            _countdownSpoken = null;
            // On a pager day other than today, the host is collapsed and emptied; that day's
            // meetings appear through BuildOthers instead.
            _nextHost.Visibility = _dayOffset == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_dayOffset != 0) { _nextHost.Child = null; return; }
            if (_todays.Count == 0)
            {
                _nextHost.Background = IndigoTheme.SurfaceBrush;
                _nextHost.CornerRadius = new CornerRadius(20);
                _nextHost.Padding = new Thickness(16);
                _nextHost.Child = IndigoTheme.UiText("No more meetings today", 14, FontWeights.SemiBold, IndigoTheme.MutedBrush);
                return;
            }
            // The first entry is the soonest because TodaysUpcomingMeetings sorts by start time.
            var meeting = _todays[0];
            var onIndigo = IndigoTheme.OnIndigoBrush;
            var body = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The chip reads "Up next" or "Up next · calendar name" and is capped at 220px with an
            // ellipsis so a long calendar name cannot push the start time off the card.
            var chipLabel = IndigoTheme.UiText(UpNextChipTitle(meeting), 12, FontWeights.Bold, onIndigo);
            chipLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            chipLabel.MaxWidth = 220;
            // "Up next" chip: 22% grey on indigo.
            header.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(13), Background = IndigoTheme.Brush(IndigoTheme.Grey, 0.22),
                Padding = new Thickness(10, 4, 10, 4), Child = chipLabel
            });
            var startTime = IndigoTheme.UiText(DropdownFormat.ShortTime(meeting.Start), 12, FontWeights.Bold, onIndigo);
            Grid.SetColumn(startTime, 2);
            header.Children.Add(startTime);
            body.Children.Add(header);

            var countdownRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            _bigText = IndigoTheme.DisplayText("", 52, FontWeights.ExtraBold, onIndigo);
            _unitText = IndigoTheme.DisplayText("", 18, FontWeights.Bold, onIndigo);
            _unitText.VerticalAlignment = VerticalAlignment.Bottom;
            _unitText.Margin = new Thickness(8, 0, 0, 10);
            countdownRow.Children.Add(_bigText);
            countdownRow.Children.Add(_unitText);
            // The screen-reader name for the countdown digits, refreshed by
            // UpdateCountdown (1Hz tick) — never inside a rebuild loop.
            _countdownSpoken = _bigText;
            body.Children.Add(countdownRow);

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var title = IndigoTheme.UiText(meeting.Title, 15, FontWeights.Bold, onIndigo);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // The recurring glyph takes space beside the title, so the title's width cap drops
            // from 320 to 300 when the glyph is shown.
            title.MaxWidth = meeting.IsRecurring ? 300 : 320;
            titleRow.Children.Add(title);
            if (meeting.IsRecurring)
            {
                var recurring = DropdownParts.Glyph("\uE8EE", 10, IndigoTheme.Brush(IndigoTheme.OnIndigo, 0.6));
                recurring.Margin = new Thickness(6, 0, 0, 0);
                recurring.ToolTip = "Repeating meeting";
                titleRow.Children.Add(recurring);
            }
            body.Children.Add(titleRow);

            var actions = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Join appears only when the meeting has a link; it fills the star column and the skip
            // button sits after it.
            if (meeting.MeetingUrl != null)
            {
                var joinRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                joinRow.Children.Add(DropdownParts.Glyph("\uE714", 15, IndigoTheme.IndigoBrush));
                var joinLabel = IndigoTheme.UiText("Join meeting", 14, FontWeights.Bold, IndigoTheme.IndigoBrush);
                joinLabel.Margin = new Thickness(8, 0, 0, 0);
                joinRow.Children.Add(joinLabel); // design: 15pt glyph + 8px gap + 14pt label, one unit
                var join = DropdownParts.Flat(joinRow, "Join meeting", "Join this meeting now. Valdemex will skip the countdown reminder.",
                    14, IndigoTheme.OnIndigoBrush, null, () => ConfirmJoin(meeting));
                join.Height = 40;
                actions.Children.Add(join);
            }
            // Without a Join button the skip button has no left margin, because it is the only
            // action on the row.
            var skip = SkipCardButton(meeting);
            skip.Margin = new Thickness(meeting.MeetingUrl != null ? 8 : 0, 0, 0, 0);
            Grid.SetColumn(skip, 1);
            actions.Children.Add(skip);
            body.Children.Add(actions);

            _nextHost.Background = IndigoTheme.IndigoBrush;
            _nextHost.CornerRadius = new CornerRadius(20);
            _nextHost.Padding = new Thickness(16);
            _nextHost.Child = body;
            // Fills the newly created digits right away rather than leaving them blank until the
            // next tick.
            UpdateCountdown();
        }

        // Design: "Up next · {calendar}".
        private static string UpNextChipTitle(Meeting meeting)
            => string.IsNullOrEmpty(meeting.CalendarName) ? "Up next" : Loc.T("Up next · %@", meeting.CalendarName);

        // Small sketched X used by the skip and remove buttons.
        private static UIElement CrossIcon(double size, Brush stroke, double thickness)
            => SleepUi.Icon(SleepUi.CrossData, size, stroke, thickness);

        private Button SkipCardButton(Meeting meeting)
        {
            // A transparent 40x40 button with a 2px outline; clicking it dismisses the meeting in
            // settings, and the rebuild triggered by that change removes it from the lists.
            var button = DropdownParts.Flat(CrossIcon(13, IndigoTheme.OnIndigoBrush, 2), "Skip meeting", SkipTip,
                14, Brushes.Transparent, IndigoTheme.Brush(IndigoTheme.OnIndigo, 0.1), () => App.Settings.Dismiss(meeting),
                IndigoTheme.Brush(IndigoTheme.Grey, 0.45), 2, null, false);
            button.Width = 40;
            button.Height = 40;
            return button;
        }

        /// <summary>
        /// Takes meetings from midnight of today + offset up to the next midnight, excluding
        /// dismissed and declined ones. Unlike TodaysUpcomingMeetings, it has no "after now"
        /// cut-off.
        /// </summary>
        private static List<Meeting> MeetingsForDay(int offset)
        {
            // For example, offset 2 looks at the whole day after tomorrow, from 00:00 up to, but
            // not including, the following midnight.
            var start = DateTime.Today.AddDays(offset);
            var end = start.AddDays(1);
            return App.Scheduler.Calendar.Meetings
                .Where(m => m.Start >= start && m.Start < end && !App.Settings.IsDismissed(m.Id) && m.Participation != ParticipationStatus.Declined)
                .OrderBy(m => m.Start)
                .ToList();
        }

        // Some locales give lowercase day names; only the first letter is
        // changed so the rest of the word keeps its casing.
        public static string CapitalizeFirst(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];

        /// <summary>
        /// Today shows "Today"; any other offset shows the weekday name in the UI culture with its
        /// first letter capitalized, so offset 1 reads as tomorrow's weekday rather than
        /// "Tomorrow".
        /// </summary>
        private string PagerTitle()
        {
            if (_dayOffset != 0)
                return CapitalizeFirst(DateTime.Today.AddDays(_dayOffset).ToString("dddd", CultureInfo.CurrentUICulture));
            return "Today";
        }

        /// <summary>
        /// Rebuilds the pager row: back chevron, day title and forward chevron.
        /// </summary>
        private void BuildPager()
        {
            _pagerHost.Children.Clear();
            var row = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button Chevron(string glyph, string name, int delta, bool visible)
            {
                // Each click resets "See more", moves the offset by delta clamped to 0..6, and
                // forces a rebuild, since the offset is part of the signature anyway. For example,
                // from offset 6 a forward click stays at 6.
                var b = DropdownParts.Flat(IndigoTheme.UiText(glyph, 18, FontWeights.Bold, IndigoTheme.LavenderBrush),
                    name, cornerRadius: 10, background: Brushes.Transparent,
                    onClick: () => { _showAll = false; _dayOffset = Math.Min(Math.Max(_dayOffset + delta, 0), PagerDays - 1); Rebuild(force: true); },
                    padding: new Thickness(10, 0, 10, 2));
                // Hidden, unlike Collapsed, keeps the chevron's space in the layout, so the day
                // title stays centered when one arrow is not shown at the first or last day.
                b.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                return b;
            }
            // The back arrow shows only after today, and the forward arrow only before the seventh
            // day (offset 6).
            var left = Chevron("‹", "Previous day", -1, _dayOffset > 0);
            var right = Chevron("›", "Next day", +1, _dayOffset < PagerDays - 1);
            var label = IndigoTheme.UiText(PagerTitle(), 13, FontWeights.Bold, IndigoTheme.TextBrush);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1);
            Grid.SetColumn(right, 2);
            row.Children.Add(left);
            row.Children.Add(label);
            row.Children.Add(right);
            _pagerHost.Children.Add(row);
        }

        // ---- Live calendars (schedule actions) ----

        // One openable calendar: the provider's web calendar for a configured
        // feed, labeled by whom it belongs to: calendar name first, the
        // account's email second.
        private sealed record CalendarShortcut(string Title, string? Subtitle, Uri Url)
        {
            // Menu headers are one line, so title and subtitle join with a
            // plain hyphen.
            public string MenuTitle => string.IsNullOrEmpty(Subtitle) ? Title : Title + " - " + Subtitle;
        }

        // Every configured calendar as an openable web calendar, deduplicated
        // (all feed types of one account open the same page). The account is
        // identified by the email in its calendar URL.
        private static List<CalendarShortcut> CalendarShortcuts()
        {
            // seen holds the web calendar URLs already added, so several feeds that resolve to the
            // same page produce one shortcut. The loop uses a snapshot of the list because
            // settings can change it.
            var seen = new HashSet<string>();
            var shortcuts = new List<CalendarShortcut>();
            foreach (var feed in App.Settings.CalendarUrls.ToList())
            {
                // Stored feeds that are not absolute URIs are skipped without an entry.
                if (!Uri.TryCreate(feed, UriKind.Absolute, out var uri)) continue;
                string? email = null;
                // If the email cannot be extracted, email stays null and the shortcut falls back
                // to the provider name.
                try { email = IcsParser.ExtractEmailFromCalendarUrl(uri); }
                catch { /* malformed percent-escape in a stored feed path */ }
                var web = DropdownFormat.WebCalendarUrl(uri, email);
                if (!seen.Add(web.ToString())) continue;
                // Title rule: a stored calendar name if it is not blank, otherwise the email,
                // otherwise the provider name.
                var name = (App.Settings.CalendarName(feed) ?? "").Trim();
                var provider = DropdownFormat.ProviderName(uri);
                var title = name.Length > 0 ? name : (email ?? provider);
                string? subtitle = null;
                // Subtitle rule: the email if it differs from the title, otherwise the provider if
                // it differs from the title. For example, with no stored name but an email, the
                // title is the email and the subtitle is the provider. With a stored name and an
                // email, the subtitle is the email.
                if (email != null && email != title) subtitle = email;
                else if (title != provider) subtitle = provider;
                shortcuts.Add(new CalendarShortcut(title, subtitle, web));
            }
            return shortcuts;
        }

        private void BuildScheduleButton()
        {
            // The dashed rectangle is drawn under the content and does not take hit testing, so
            // clicks anywhere on the layered grid reach the button.
            _scheduleHost.Children.Clear();
            // The button peeks through the dashed border's transparent middle.
            var border = new Rectangle { Margin = new Thickness(1), RadiusX = 14, RadiusY = 14 };
            border.Stroke = IndigoTheme.LineBrush;
            border.StrokeThickness = 2;
            border.StrokeDashArray = new DoubleCollection { 3, 2 };
            border.Fill = Brushes.Transparent;
            border.IsHitTestVisible = false;

            var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(SleepUi.Icon(SleepUi.PlusData, 12, IndigoTheme.LavenderBrush, 2.2));
            var hint = IndigoTheme.UiText("Schedule a meeting", 14, FontWeights.Bold, IndigoTheme.LavenderBrush);
            hint.Margin = new Thickness(8, 0, 0, 0);
            content.Children.Add(hint);
            var layer = new Grid();
            layer.Children.Add(border);
            layer.Children.Add(content);
            // Design: lavender 8% lift on hover.
            Button button = null!;
            // button is declared with null! before assignment so the click lambda can use it as
            // the context menu's PlacementTarget.
            button = DropdownParts.Flat(layer, "Schedule a meeting", null, 14, Brushes.Transparent,
                IndigoTheme.Brush(IndigoTheme.Lavender, 0.08), () =>
            {
                // The shortcuts are computed at click time, so feeds added after the popover
                // opened are included. More than one opens a menu below the button, exactly one
                // opens its page directly, and none opens Settings on the Calendar section.
                var calendars = CalendarShortcuts();
                if (calendars.Count > 1)
                {
                    // One entry per calendar, in settings order.
                    var menu = new ContextMenu
                    {
                        PlacementTarget = button,
                        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                    };
                    foreach (var entry in calendars)
                    {
                        var item = new MenuItem { Header = entry.MenuTitle };
                        var url = entry.Url;
                        item.Click += (_, _) => OpenUrl(url);
                        menu.Items.Add(item);
                    }
                    menu.IsOpen = true;
                }
                else if (calendars.Count == 1)
                    OpenUrl(calendars[0].Url);
                else
                {
                    // No calendar yet — send the user to Settings instead.
                    App.Tray.OpenSettings("Calendar");
                    Close();
                }
            });
            button.Height = 40;
            _scheduleHost.Children.Add(button);
        }

        /// <summary>
        /// A short time pattern containing 't' includes an AM/PM designator, so the time column
        /// widens from 46 to 78 to fit times such as "10:30 PM".
        /// </summary>
        private static double TimeColumnWidth()
            => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t') ? 78 : 46;

        /// <summary>
        /// Builds the secondary meeting list. On today it lists the meetings after the first, which
        /// the next card already shows; on another day it lists all of that day's meetings.
        /// </summary>
        private void BuildOthers()
        {
            _othersHost.Children.Clear();
            var list = _dayOffset == 0 ? _todays.Skip(1).ToList() : MeetingsForDay(_dayOffset);
            // Only another day gets an explicit "No meetings" panel; on today an empty remainder
            // shows nothing, since the next card already says "No more meetings today".
            if (_dayOffset != 0 && list.Count == 0)
            {
                _othersHost.Children.Add(new Border
                {
                    Background = IndigoTheme.SurfaceBrush, CornerRadius = new CornerRadius(20), Padding = new Thickness(16),
                    Margin = new Thickness(0, 10, 0, 0),
                    Child = IndigoTheme.UiText("No meetings", 14, FontWeights.SemiBold, IndigoTheme.MutedBrush)
                });
                return;
            }
            // Shows two rows unless expanded. For example, with five meetings, two rows show with
            // "See more", and expanding shows all five with "See less". With exactly two or fewer
            // meetings, no toggle appears.
            var visible = _showAll ? list : list.Take(2).ToList();
            if (visible.Count == 0) return;
            var stack = new StackPanel();
            foreach (var m in visible) stack.Children.Add(MeetingRow(m));
            if (list.Count > 2)
            {
                var see = IndigoTheme.UiText(_showAll ? "See less" : "See more", 12, FontWeights.Bold, IndigoTheme.LavenderBrush);
                see.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(DropdownParts.Flat(see, _showAll ? "See less" : "See more",
                    cornerRadius: 12, background: Brushes.Transparent,
                    onClick: () => { _showAll = !_showAll; Rebuild(force: true); },
                    padding: new Thickness(0, 8, 0, 8)));
            }
            _othersHost.Children.Add(new Border
            {
                Background = IndigoTheme.SurfaceBrush, CornerRadius = new CornerRadius(20), Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 10, 0, 0), Child = stack
            });
        }

        /// <summary>
        /// Builds one meeting row: a clickable time-and-title area that opens the link, an optional
        /// Join button and a skip button.
        /// </summary>
        private UIElement MeetingRow(Meeting meeting)
        {
            // One lane: the time and title content takes the star column,
            // then Join and skip sit after it.
            var row = new Grid { Margin = new Thickness(14, 8, 14, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var content = new Grid();
            // Both meeting and reminder rows use TimeColumnWidth, so their titles start at the
            // same x position.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumnWidth()) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var clock = IndigoTheme.DisplayText(DropdownFormat.ShortTime(meeting.Start), 14, FontWeights.Bold, IndigoTheme.LavenderBrush);
            clock.VerticalAlignment = VerticalAlignment.Top;
            content.Children.Add(clock);
            var titleColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titleColumn, 1);
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            var title = IndigoTheme.UiText(meeting.Title, 14, FontWeights.SemiBold, IndigoTheme.TextBrush);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            // The recurring glyph takes space, so the title's width cap drops from 170 to 150 when
            // it is shown.
            title.MaxWidth = meeting.IsRecurring ? 150 : 170;
            titleRow.Children.Add(title);
            if (meeting.IsRecurring)
            {
                var recurring = DropdownParts.Glyph("\uE8EE", 9, IndigoTheme.MutedBrush);
                recurring.Margin = new Thickness(5, 0, 0, 0);
                recurring.ToolTip = "Repeating meeting";
                titleRow.Children.Add(recurring);
            }
            titleColumn.Children.Add(titleRow);
            if (!string.IsNullOrEmpty(meeting.CalendarName))
            {
                var badge = CalendarBadge(meeting.CalendarName);
                badge.Margin = new Thickness(0, 3, 0, 0);
                badge.HorizontalAlignment = HorizontalAlignment.Left;
                titleColumn.Children.Add(badge);
            }
            content.Children.Add(titleColumn);
            // The link is captured once so the click lambda uses the URL this row was built with.
            var url = meeting.MeetingUrl;
            var openMeeting = DropdownParts.Flat(content, meeting.Title + ", " + DropdownFormat.ShortTime(meeting.Start),
                url != null ? "Open the meeting link" : null, 8, Brushes.Transparent, null, () => { OpenUrl(url); Close(); });
            // Without a link the area is still a button, so focus, hit testing and the hand cursor
            // are turned off to make it behave as plain text.
            if (url == null)
            {
                openMeeting.Focusable = false;            // no meeting link: visually static,
                openMeeting.IsHitTestVisible = false;     // announced (if at all) as plain text
                openMeeting.Cursor = Cursors.Arrow;
            }
            Grid.SetColumn(openMeeting, 0);
            row.Children.Add(openMeeting);
            // The compact Join uses ConfirmJoin, the same path as the card's Join: confirm, then
            // open the link and dismiss the meeting.
            if (url != null)
            {
                var joinLabel = IndigoTheme.UiText("Join", 12, FontWeights.Bold, IndigoTheme.OnIndigoBrush);
                joinLabel.HorizontalAlignment = HorizontalAlignment.Center;
                var join = DropdownParts.Flat(joinLabel, "Join " + meeting.Title,
                    "Join this meeting now. Valdemex will skip the countdown reminder.", 13,
                    IndigoTheme.IndigoBrush, IndigoTheme.IndigoHover,
                    () => ConfirmJoin(meeting), padding: new Thickness(10, 0, 10, 0));
                join.Height = 26;
                join.VerticalAlignment = VerticalAlignment.Center;
                join.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(join, 1);
                row.Children.Add(join);
            }
            // Skipping only dismisses the meeting in settings; the change event triggers a rebuild
            // that drops the row.
            var skip = DropdownParts.Flat(CrossIcon(9, IndigoTheme.MutedBrush, 1.8), "Skip meeting", SkipTip,
                13, IndigoTheme.LineBrush, IndigoTheme.Brush(IndigoTheme.Stone, 0.35), () => App.Settings.Dismiss(meeting));
            skip.Width = 26;
            skip.Height = 26;
            skip.VerticalAlignment = VerticalAlignment.Center;
            skip.Margin = new Thickness(9, 0, 3, 0);
            Grid.SetColumn(skip, 2);
            row.Children.Add(skip);
            return row;
        }

        // The name caps at 110px — the ellipsis guards the rare long name.
        private static Border CalendarBadge(string name)
        {
            // Builds a small rounded tag showing the calendar name under a meeting title.
            var label = IndigoTheme.UiText(name, 10, FontWeights.Bold, IndigoTheme.MutedBrush);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.MaxWidth = 110;
            return new Border { CornerRadius = new CornerRadius(9), Background = IndigoTheme.LineBrush, Padding = new Thickness(6, 1, 6, 1), Child = label };
        }

        /// <summary>
        /// The tile shows the reminder with the earliest FireDate, or "No reminders". Clicking it
        /// opens the inline composer when there are none, and otherwise opens Settings on the
        /// Reminder tab.
        /// </summary>
        private void BuildReminderTile(List<Reminder> reminders)
        {
            // OrderBy is stable, so reminders with equal fire dates keep their stored order and
            // the first of them is chosen.
            var next = reminders.Count == 0 ? null : reminders.OrderBy(r => r.FireDate).First();
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bell = DropdownParts.Glyph(SleepUi.GlyphBell, 20, IndigoTheme.InkBrush);
            bell.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(bell);
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left };
            var title = IndigoTheme.UiText(next?.Title ?? "No reminders", 13, FontWeights.Bold, IndigoTheme.InkBrush);
            title.TextWrapping = TextWrapping.Wrap;          // design: two lines
            title.MaxHeight = 36;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            textStack.Children.Add(title);
            var detail = "";
            if (next != null)
            {
                detail = ReminderSubtitle(next);
                var subtitle = IndigoTheme.UiText(detail, 12, FontWeights.SemiBold, IndigoTheme.InkBrush);
                subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
                subtitle.Margin = new Thickness(0, 4, 0, 0);
                textStack.Children.Add(subtitle);
            }
            Grid.SetRow(textStack, 2);
            grid.Children.Add(textStack);
            var card = DropdownParts.Flat(grid, "Reminders", cornerRadius: 20,
                background: IndigoTheme.LavenderFillBrush, hoverBackground: DropdownParts.Lighten(IndigoTheme.LavenderFillBrush, 0.04), onClick: () =>
                {
                    // next is captured at build time; the tile is rebuilt whenever the reminder
                    // signature changes, so the captured value matches what the tile shows.
                    if (next == null)
                    {
                        if (!_composerOpen) ShowComposer();    // editor already open: no-op
                    }
                    else { Close(); App.Tray.OpenSettings("Reminder"); }
                }, padding: new Thickness(14));
            card.MinHeight = 96;
            // The tooltip and help text both describe what a click will do, which depends on
            // whether any reminder exists.
            card.ToolTip = next == null ? "Add a reminder" : "Open Settings on the Reminder tab";
            // Name stays the title; the detail rides along as the hint.
            AutomationProperties.SetHelpText(card, next == null ? "No reminders. Opens the new reminder form"
                : next.Title + ", " + detail + ". Opens Settings on the Reminder tab");
            _reminderTileHost.Child = card;
        }

        /// <summary>
        /// A reminder due today shows only its time; any other date uses the relative date-time.
        /// Repeating reminders append " · " and the lowercased repeat label, for example "9:00 AM ·
        /// daily".
        /// </summary>
        private static string ReminderSubtitle(Reminder reminder)
        {
            var when = reminder.FireDate.Date == DateTime.Today ? DropdownFormat.ShortTime(reminder.FireDate) : DropdownFormat.RelativeDateTime(reminder.FireDate);
            return reminder.RepeatRule == ReminderRepeat.Once ? when : $"{when} · {DropdownFormat.RepeatLabel(reminder).ToLowerInvariant()}";
        }

        /// <summary>
        /// Lists every reminder after the first in stored order, inside one rounded panel; with one
        /// reminder or none, the host stays empty.
        /// </summary>
        private void BuildReminderList(List<Reminder> reminders)
        {
            _reminderListHost.Children.Clear();
            var rest = reminders.Skip(1).ToList();
            if (rest.Count == 0) return;
            var stack = new StackPanel();
            foreach (var r in rest)
            {
                // If a row fails to render, the error is logged and a plain title line is shown in
                // its place ("Reminder" for a blank title), so one bad reminder does not blank the
                // rest.
                try { stack.Children.Add(ReminderRow(r)); }
                catch (Exception ex)
                {
                    AppLog.Write($"dropdown: could not render reminder {r.Id}", ex);
                    var textOnly = IndigoTheme.UiText(string.IsNullOrWhiteSpace(r.Title) ? "Reminder" : r.Title, 14, FontWeights.SemiBold, IndigoTheme.TextBrush);
                    textOnly.Margin = new Thickness(14, 8, 14, 8);
                    textOnly.TextTrimming = TextTrimming.CharacterEllipsis;
                    stack.Children.Add(textOnly);
                }
            }
            _reminderListHost.Children.Add(new Border
            {
                Background = IndigoTheme.SurfaceBrush, CornerRadius = new CornerRadius(20), Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 10, 0, 0), Child = stack
            });
        }

        /// <summary>
        /// Builds one reminder row: time, title and repeat label, plus a remove button.
        /// </summary>
        private UIElement ReminderRow(Reminder reminder)
        {
            var row = new Grid { Margin = new Thickness(14, 8, 14, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumnWidth()) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var clock = IndigoTheme.DisplayText(DropdownFormat.ShortTime(reminder.FireDate), 14, FontWeights.Bold, IndigoTheme.LavenderBrush);
            clock.VerticalAlignment = VerticalAlignment.Top;
            content.Children.Add(clock);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 1);
            var title = IndigoTheme.UiText(reminder.Title, 14, FontWeights.SemiBold, IndigoTheme.TextBrush);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxWidth = 170;
            texts.Children.Add(title);
            if (reminder.RepeatRule != ReminderRepeat.Once)
            {
                var repeat = IndigoTheme.UiText(DropdownFormat.RepeatLabel(reminder).ToLowerInvariant(), 12, FontWeights.Medium, IndigoTheme.MutedBrush);
                repeat.TextTrimming = TextTrimming.CharacterEllipsis;
                repeat.Margin = new Thickness(0, 2, 0, 0);
                texts.Children.Add(repeat);
            }
            content.Children.Add(texts);
            row.Children.Add(content);
            // The id is captured rather than the reminder object, so removal goes through settings
            // by identity.
            var id = reminder.Id;
            // The remove X matches the skip control on meeting rows (26px).
            var remove = DropdownParts.Flat(CrossIcon(9, IndigoTheme.MutedBrush, 1.8), "Remove reminder " + reminder.Title, "Remove this reminder", 13,
                IndigoTheme.LineBrush, IndigoTheme.LineBrush, () => App.Settings.RemoveReminder(id), null, 0, null, true);
            remove.Width = 26;
            remove.Height = 26;
            remove.Margin = new Thickness(8, 0, 0, 0);
            remove.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            return row;
        }

        // ---- License ----

        private void UpdatePlanChip()
        {
            // Returns until the header has created the chip's text block.
            if (_planChipText == null) return;
            var state = LicenseService.Shared.State;
            // Trial, active and expired states get a label, and an active plan name is shown with
            // its first letter capitalized; any other kind yields null, which hides the chip.
            string? text = state.Kind switch
            {
                LicenseKind.Trial => "Free trial",
                LicenseKind.Active => string.IsNullOrWhiteSpace(state.Plan) ? "Subscribed" : CapitalizeFirst(state.Plan!),
                LicenseKind.Expired => "Trial ended",
                _ => null
            };
            _planChip.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            _planChipText.Text = text ?? "";
        }

        /// <summary>
        /// Shows or hides the update banner for UpdateService.Shared.Available. The banner body
        /// opens the update's URL, and the X dismisses it.
        /// </summary>
        private void UpdateUpdateBanner()
        {
            // Rebuild calls this on every build through UpdateLicense, so the early return below
            // is what keeps the existing banner and its pressed state intact.
            var found = UpdateService.Shared.Available;
            // The banner is rebuilt only when the update changes, so a click is never lost to a
            // rebuild on the one-second tick.
            if (found != null && found == _shownUpdate && _updateBannerHost.Child != null) return;
            // Recorded before the null check, so a later update appearing after a dismissal is
            // seen as a change.
            _shownUpdate = found;
            if (found == null)
            {
                _updateBannerHost.Child = null;
                _updateBannerHost.Visibility = Visibility.Collapsed;
                _updateBannerHost.Margin = new Thickness(0);
                return;
            }
            // Headline + version line, with the dismiss X as its own button
            // beside the main one.
            var headline = IndigoTheme.UiText("Update available", 13, FontWeights.Bold, IndigoTheme.InkBrush);
            var version = IndigoTheme.UiText(Loc.T("Version %@ is ready to download", found.Version), 12, FontWeights.SemiBold, IndigoTheme.InkBrush);
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(headline);
            labels.Children.Add(version);
            // Dismissing tells the service and re-runs this method at once; with Available then
            // presumably null the banner collapses without waiting for the service event.
            var dismiss = DropdownParts.Flat(IndigoTheme.UiText("✕", 12, FontWeights.Bold, IndigoTheme.InkBrush),
                "Dismiss", cornerRadius: 12, background: Brushes.Transparent,
                onClick: () => { UpdateService.Shared.Dismiss(); UpdateUpdateBanner(); },
                padding: new Thickness(8, 4, 8, 4));
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Children.Add(labels);
            Grid.SetColumn(dismiss, 1);
            inner.Children.Add(dismiss);
            // hoverBackground is null, so the banner keeps the full lavender fill on hover, and
            // the nested X button handles its own clicks.
            var banner = DropdownParts.Flat(inner, "Update available", cornerRadius: 14,
                background: IndigoTheme.Brush(IndigoTheme.Lavender, 1.0), hoverBackground: null,
                onClick: () => OpenUrl(found.Url),
                padding: new Thickness(14, 10, 8, 10));
            _updateBannerHost.Margin = new Thickness(0, 10, 0, 0);
            _updateBannerHost.Visibility = Visibility.Visible;
            _updateBannerHost.Child = banner;
        }

        /// <summary>
        /// Applies the license gate and refreshes the license banner, plan chip and update banner.
        /// Rebuild calls it before the signature check, so these stay current on countdown-only
        /// ticks too.
        /// </summary>
        private void UpdateLicense()
        {
            var svc = LicenseService.Shared;
            var gate = svc.Gate;
            // A NeedsEmail gate no longer blocks once the user has dismissed the welcome; other
            // gates stay in place.
            if (gate == LicenseGate.NeedsEmail && svc.WelcomeDismissed) gate = null;
            _gateMask?.SetGate(gate);
            // While gated, the card is at least 420 tall so the mask has room, and the scroll area
            // is disabled so the content under the mask cannot be used.
            Card.MinHeight = gate.HasValue ? 420 : 0;
            ScrollHost.IsEnabled = !gate.HasValue;
            UpdateLicenseBanner();
            UpdatePlanChip();
            UpdateUpdateBanner();
        }

        // Headline and detail for the account banner, or null when none is due.
        // A running trial only shows a banner in its last three days.
        private static (string Headline, string Detail)? LicenseBannerText()
        {
            // Returns a fixed headline and detail for each non-active state; an active license, or
            // any kind not listed, returns null and shows no banner.
            var svc = LicenseService.Shared;
            switch (svc.State.Kind)
            {
                case LicenseKind.SignedOut:
                    return ("Sign in to start your free trial", "21 days, no credit card");
                case LicenseKind.NoTrial:
                    return ("Start your free trial", "Open Account to begin");
                case LicenseKind.Expired:
                    return ("Your free trial has ended", "Choose a plan to keep going");
                case LicenseKind.NeedsOnline:
                    return ("Valdemex needs to check in", "Connect to the internet once");
                case LicenseKind.Trial:
                    // A trial with no end date is treated as ending now, which gives 0 days and so
                    // the "1 day" wording.
                    var trialEnd = svc.State.TrialEndsAt ?? DateTime.Now;
                    // Days round up: 2.3 days left gives 3 and shows "ends in 3 days"; 3.1 gives 4
                    // and shows no banner. Zero or negative values fall into the "1 day" text.
                    var days = (int)Math.Ceiling((trialEnd - DateTime.Now).TotalDays);
                    if (days > 3) return null;
                    return (days <= 1 ? "Your trial ends in 1 day" : "Your trial ends in " + days.ToString() + " days", "Choose a plan to keep going");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the account banner from LicenseBannerText, or collapses it when that returns
        /// null; clicking it opens Settings on the Account section and closes the popover.
        /// </summary>
        private void UpdateLicenseBanner()
        {
            var text = LicenseBannerText();
            // Rebuild the banner only when its text changes.
            var key = text == null ? "" : $"{text.Value.Headline}|{text.Value.Detail}";
            // Only a change in headline or detail rebuilds the banner, so the one-second tick does
            // not replace an element the user may be pressing.
            if (key == _bannerKey) return;
            _bannerKey = key;
            if (text == null)
            {
                _licenseBannerHost.Child = null;
                _licenseBannerHost.Visibility = Visibility.Collapsed;
                _licenseBannerHost.Margin = new Thickness(0);
                return;
            }
            var inner = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The two icons here are drawn from inline path data: a head-and-shoulders person on
            // the left and a forward chevron on the right.
            var person = Valdemex.Views.Settings.SettingsLayoutKit.Icon(
                "M12,12 A4,4 0 1 0 12,4 A4,4 0 0 0 12,12 Z M4,21 C4,16.5 8,14 12,14 C16,14 20,16.5 20,21",
                18, IndigoTheme.InkBrush, null, 1.8);
            person.Margin = new Thickness(0, 0, 10, 0);
            inner.Children.Add(person);
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var headline = IndigoTheme.UiText(text.Value.Headline, 13, FontWeights.Bold, IndigoTheme.InkBrush);
            headline.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(headline);
            var detail = IndigoTheme.UiText(text.Value.Detail, 11.5, FontWeights.SemiBold, IndigoTheme.InkBrush);
            detail.Opacity = 0.75;
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(detail);
            Grid.SetColumn(labels, 1);
            inner.Children.Add(labels);
            // Design: a forward chevron on the lavender fill.
            var chevron = Valdemex.Views.Settings.SettingsLayoutKit.Icon("M9,6 L15,12 L9,18", 12, IndigoTheme.InkBrush, null, 2);
            chevron.Opacity = 0.6;
            chevron.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(chevron, 2);
            inner.Children.Add(chevron);
            // Design: flat lavender-fill band; hover deepens slightly.
            var tile = DropdownParts.Flat(inner, text.Value.Headline, cornerRadius: 20,
                background: IndigoTheme.LavenderFillBrush,
                hoverBackground: IndigoTheme.Brush(IndigoTheme.LavenderFill, 0.88),
                onClick: () => { App.Tray.OpenSettings("Account"); Close(); });
            _licenseBannerHost.Margin = new Thickness(0, 10, 0, 0);
            _licenseBannerHost.Visibility = Visibility.Visible;
            _licenseBannerHost.Child = tile;
        }

        // Dashed "Add a reminder" placeholder; replaced by the editor while
        // the user composes a reminder.
        private void ShowAddReminderButton()
        {
            // Resetting the flag here, and not only in the editor's close path, keeps it false
            // whenever the placeholder is what the host shows.
            _composerOpen = false;
            var border = new Rectangle { Margin = new Thickness(1), RadiusX = 14, RadiusY = 14 };
            border.Stroke = IndigoTheme.LineBrush;
            border.StrokeThickness = 2;
            border.StrokeDashArray = new DoubleCollection { 3, 2 };
            border.Fill = Brushes.Transparent;
            border.IsHitTestVisible = false;
            var text = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(SleepUi.Icon(SleepUi.PlusData, 12, IndigoTheme.LavenderBrush, 2.2));
            var label = IndigoTheme.UiText("Add a reminder", 14, FontWeights.Bold, IndigoTheme.LavenderBrush);
            label.Margin = new Thickness(8, 0, 0, 0);
            text.Children.Add(label);
            var layer = new Grid();
            layer.Children.Add(border);
            layer.Children.Add(text);
            // Lavender lift on hover.
            var button = DropdownParts.Flat(layer, "Add a reminder", null, 14, Brushes.Transparent,
                IndigoTheme.Brush(IndigoTheme.Lavender, 0.08), ShowComposer);
            button.Height = 40;
            _composerHost.Child = button;
        }

        private void ShowComposer()
        {
            // While any license gate is active, the inline editor is not offered; the user is sent
            // to Settings on the Reminder tab and the popover closes.
            if (LicenseService.Shared.Gate != null) { App.Tray.OpenSettings("Reminder"); Close(); return; }
            _composerOpen = true;
            var stack = new StackPanel();
            var header = IndigoTheme.UiText("NEW REMINDER", 12, FontWeights.Bold, IndigoTheme.MutedBrush);
            header.Margin = new Thickness(2, 0, 0, 8);
            AutomationProperties.SetName(header, "New reminder");  // screen readers get the plain words
            stack.Children.Add(header);
            var editor = new ReminderEditorControl(App.Settings, null);
            // The swap back to the placeholder is queued, so the editor is not removed from the
            // tree while its own Closed handler is still running.
            editor.Closed += () => Dispatcher.BeginInvoke((Action)ShowAddReminderButton);
            stack.Children.Add(editor);
            _composerHost.Child = stack;
        }

        // ---- Meeting links ----

        private static void OpenUrl(Uri? url)
        {
            // Only http and https links are handed to the shell; null and any other scheme are
            // ignored.
            if (url == null) return;
            var scheme = url.Scheme.ToLowerInvariant();
            if (scheme != "https" && scheme != "http") return;
            try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
            catch { /* no browser, nothing to do */ }
        }

        // Join asks for confirmation first: joining counts as attending, which
        // must never happen by accident from a flyout.
        private void ConfirmJoin(Meeting meeting)
        {
            // Returns without doing anything when there is no link or the scheme is not http or
            // https, the same rule OpenUrl applies.
            var url = meeting.MeetingUrl;
            if (url == null) return;
            var scheme = url.Scheme.ToLowerInvariant();
            if (scheme != "https" && scheme != "http") return;
            // The popover closes first, and the dialog is queued on the application dispatcher,
            // since this window's close must not take the dialog with it.
            Close();
            // Only a confirmed join opens the link and dismisses the meeting, which stops its
            // countdown; declining leaves the meeting untouched.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (JoinConfirmDialog.Ask(meeting))
                {
                    OpenUrl(url);
                    App.Settings.Dismiss(meeting);
                }
            }));
        }

        private void OpenCalendarsInBrowser()
        {
            var seen = new HashSet<string>();                       // all feed types of one account share the page
            foreach (var feed in App.Settings.CalendarUrls.ToList())        // snapshot: settings can mutate under us
            {
                if (!Uri.TryCreate(feed, UriKind.Absolute, out var uri)) continue;
                var url = DropdownFormat.WebCalendarUrl(uri, null);
                if (!seen.Add(url.ToString())) continue;
                try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
                catch { /* no browser, nothing to do */ }
            }
        }

        // ---- Placement ----

        private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

        /// <summary>
        /// Shows the popover by the tray icon. It picks the screen under the cursor, or the primary
        /// screen, or the first screen, then caps the scroll height, shows the window
        /// transparently, measures it, places it and only then makes it visible.
        /// </summary>
        public void ShowNear(int cursorXPx, int cursorYPx)
        {
            _cursorX = cursorXPx;
            _cursorY = cursorYPx;
            // With no screen information, the window is shown wherever WPF puts it and no edge
            // placement is done.
            var screens = ScreenService.All();
            if (screens.Count == 0) { Show(); Activate(); return; }
            // BoundsPx is the full monitor rectangle in pixels, so a cursor on the taskbar still
            // matches its own monitor.
            var screen = screens.FirstOrDefault(s => s.BoundsPx.Contains(cursorXPx, cursorYPx))
                         ?? screens.FirstOrDefault(s => s.IsPrimary) ?? screens[0];
            _screen = screen;
            _edge = DetectEdge(screen);
            // The work area is in pixels and MaxHeight is in DIPs, so the height is divided by the
            // scale and 40 is subtracted. For example, a 1040px work area at scale 1.25 gives 832
            // - 40 = 792, with a floor of 240.
            var dpi = ScreenService.DpiScaleFor(screen);
            if (dpi <= 0) dpi = 1;
            // Keep the scroll viewport shorter than the screen so a long list
            // scrolls instead of pushing the window off-screen.
            ScrollHost.MaxHeight = Math.Max(240, screen.WorkAreaPx.Height / dpi - 24 - 16);
            // Opacity stays 0 while the window is shown, moved and measured, so it does not flash
            // at a wrong position.
            Opacity = 0;
            Show();
            // Moving the window to the chosen screen's work-area corner first lets UpdateLayout
            // measure it there before PlaceFinal computes the final position.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
                SetWindowPos(hwnd, IntPtr.Zero, (int)screen.WorkAreaPx.X, (int)screen.WorkAreaPx.Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            // UpdateLayout makes ActualWidth and ActualHeight valid before PlaceFinal reads them;
            // _placed is set just before, which also enables later SizeChanged placement.
            UpdateLayout();
            _placed = true;
            PlaceFinal();
            Opacity = 1;
            Activate();
            Focus();
        }

        /// <summary>
        /// Finds the taskbar side as the edge where the work area is inset from the monitor bounds
        /// by more than 1px, checking bottom, top, left, then right; with no inset it assumes
        /// bottom.
        /// </summary>
        private static TaskbarEdge DetectEdge(ScreenInfo s)
        {
            var b = s.BoundsPx;
            var w = s.WorkAreaPx;
            // The 1px tolerance keeps rounding in the reported rectangles from being read as a
            // taskbar.
            if (w.Bottom < b.Bottom - 1) return TaskbarEdge.Bottom;
            if (w.Top > b.Top + 1) return TaskbarEdge.Top;
            if (w.Left > b.Left + 1) return TaskbarEdge.Left;
            if (w.Right < b.Right - 1) return TaskbarEdge.Right;
            return TaskbarEdge.Bottom;
        }

        /// <summary>
        /// Positions the card flush against the taskbar edge with 8 DIPs of padding, centered on
        /// the cursor along that edge and clamped inside the work area.
        /// </summary>
        private void PlaceFinal()
        {
            if (!_placed || _screen == null) return;
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            // The scale comes from the window's current DPI, which after the move in ShowNear is
            // the DPI of the target monitor.
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            if (dpi <= 0) dpi = 1;
            // Card rect in pixels (window margins removed).
            var margin = 12 * dpi;
            var padding = 8 * dpi;
            // The card size in pixels is the window size minus a 12 DIP margin on each side. For
            // example, at scale 1.5 a 400-DIP-wide window gives 600 - 36 = 564px.
            var w = ActualWidth * dpi - 2 * margin;
            var h = ActualHeight * dpi - 2 * margin;
            var wa = _screen.WorkAreaPx;
            double x, y;
            // Top and bottom edges fix y and center x on the cursor; left and right edges fix x
            // and center y on the cursor.
            switch (_edge)
            {
                case TaskbarEdge.Top:
                    y = wa.Top + padding;
                    x = Clamp(_cursorX - w / 2, wa.Left + padding, wa.Right - padding - w);
                    break;
                case TaskbarEdge.Left:
                    x = wa.Left + padding;
                    y = Clamp(_cursorY - h / 2, wa.Top + padding, wa.Bottom - padding - h);
                    break;
                case TaskbarEdge.Right:
                    x = wa.Right - padding - w;
                    y = Clamp(_cursorY - h / 2, wa.Top + padding, wa.Bottom - padding - h);
                    break;
                default: // Bottom
                    // Worked example: a work area 0..1920 wide, scale 1.5 (padding 12, margin 18),
                    // card width 564 and cursor x 1800. Then x = Clamp(1518, 12, 1344) = 1344, and
                    // the window's left edge is 1344 - 18 = 1326.
                    y = wa.Bottom - padding - h;
                    x = Clamp(_cursorX - w / 2, wa.Left + padding, wa.Right - padding - w);
                    break;
            }
            // Subtract the same margin to get the window top-left.
            SetWindowPos(hwnd, IntPtr.Zero, (int)Math.Round(x - margin), (int)Math.Round(y - margin), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Which screen edge the taskbar occupies; DetectEdge sets it in ShowNear, and PlaceFinal
        /// uses it to choose the anchoring rule.
        /// </summary>
        private enum TaskbarEdge
        {
            Bottom = 0,
            Top = 1,
            Left = 2,
            Right = 3,
        }
    }
}
