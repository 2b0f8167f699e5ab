/*
 * Builds the settings tab where the user adds ICS calendar feeds, sees the saved ones and watches
 * fetch status. Picking a provider tile builds an inline panel with steps, a URL box, a name box
 * and a Validate button. Validating checks the URL's form, rejects duplicates and tests the feed
 * through CalendarService; only then does it save to SettingsStore and ask MeetingScheduler to
 * refresh. The saved list is redrawn from the store when its URL or name properties change, and
 * renames and removals write straight to the store. A two-second timer and the calendar's
 * MeetingsChanged event keep the status lines current, and the store and calendar events are
 * subscribed only while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Valdemex.Controls;
using Valdemex.Services;
using Valdemex.Theme;

namespace Valdemex.Views.Settings;

/// <summary>
/// The Calendar tab: connect a calendar by its ICS feed URL.
///
/// Interaction rules:
/// - Choosing a provider opens an inline panel pinned directly beneath the
///   tiles with its instructions + URL field; pick the tile again to close it.
/// - Clicking in the calendar list or the Status section closes the panel.
/// - Validate is enabled only once there's text in the URL field.
/// - A spinner sits right of Validate while it runs; messages are plain
///   sentences. A rejected calendar saves nothing.
/// </summary>
public sealed class CalendarTab : UserControl
{
    /// <summary>
    /// The switch helpers below map Yahoo explicitly and send every other unmatched value to the
    /// Apple branch through their default arm.
    /// </summary>
    private enum Provider { Google, Microsoft, Yahoo, Apple }

    private readonly SettingsStore _store;
    private readonly MeetingScheduler _scheduler;

    /// <summary>
    /// The provider whose panel is open; null means the panel is collapsed and no tile is
    /// highlighted.
    /// </summary>
    private Provider? _selected;

    /// <summary>
    /// True while a feed test is awaited. It disables Validate, shows the spinner and makes a
    /// second Validate or Enter press return at once.
    /// </summary>
    private bool _validating;
    /// <summary>
    /// URL of the one calendar row currently in rename mode, or null. Only one row can be edited at
    /// a time because rows compare against this single value.
    /// </summary>
    private string? _editingUrl;
    /// <summary>
    /// Text typed into the rename box, kept outside the TextBox so a list rebuild recreates the box
    /// with the same draft.
    /// </summary>
    private string _editDraft = "";

    private readonly Dictionary<Provider, ChipTile> _tiles = new();

    private readonly StackPanel _providerPanel;
    private readonly StackPanel _calendarsHost;
    /// <summary>
    /// Both boxes are replaced through the out parameters each time a provider panel is built;
    /// these initial instances are never shown.
    /// </summary>
    private TextBox _urlBox = new();
    private TextBox _nameBox = new();
    /// <summary>
    /// Null until the first provider panel is built, which UpdateValidateState checks before
    /// touching the button.
    /// </summary>
    private IndigoButton? _validateButton;
    /// <summary>
    /// The spinner and message are created once and moved between panels, so they keep their state
    /// across panel rebuilds.
    /// </summary>
    private readonly TextBlock _validateSpinner;
    private readonly TextBlock _validateMessage;
    private readonly TextBlock _errorText;
    private readonly TextBlock _countText;
    private readonly TextBlock _fetchText;
    /// <summary>
    /// Ticks every two seconds so the "Fetching…" label can time out even when no calendar event
    /// arrives.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;

    // Time the user last clicked Refresh now — the status shows "Fetching…"
    // until a fetch lands or a few seconds pass.
    private DateTime? _refreshClickedAt;

    public CalendarTab(SettingsStore store, MeetingScheduler scheduler)
    {
        _store = store;
        _scheduler = scheduler;

        // --- Connect a calendar tile strip ---
        var choices = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        // Tiles sit in the even columns of a grid with 12-pixel spacer columns between them. For
        // four providers that is seven columns: star, 12, star, 12, star, 12, star, and tile i
        // lands in column i * 2, that is 0, 2, 4 or 6.
        var providers = new[] { Provider.Google, Provider.Microsoft, Provider.Yahoo, Provider.Apple };
        for (int i = 0; i < providers.Length; i++)
        {
            // A spacer goes before every tile except the first, so no gap appears at the left
            // edge.
            if (i > 0) choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (int i = 0; i < providers.Length; i++)
        {
            var tile = MakeTile(providers[i]);
            Grid.SetColumn(tile, i * 2);
            choices.Children.Add(tile);
            _tiles[providers[i]] = tile;
        }

        // Starts hidden; SelectProvider fills and shows it.
        _providerPanel = new StackPanel { Visibility = Visibility.Collapsed };

        var connectSection = SettingsLayoutKit.Section("Connect a calendar", new UIElement[]
        {
            choices,
            _providerPanel,
        });

        _calendarsHost = new StackPanel();

        var calendarsSection = SettingsLayoutKit.Section("Your calendars", new UIElement[]
        {
            _calendarsHost,
        });

        // --- Status ---
        _errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = IndigoTheme.UiMedium,
            FontSize = 12,
            Foreground = SettingsLayoutKit.Red,
            Visibility = Visibility.Collapsed,
        };

        _countText = SettingsLayoutKit.Caption("");
        _fetchText = SettingsLayoutKit.Caption("");

        var statusRow = new Grid();
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var countStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        countStack.Children.Add(_countText);
        Grid.SetColumn(countStack, 0);
        var refreshButton = SettingsLayoutKit.Pill("Refresh now", RefreshNow, IndigoButtonKind.Primary);
        Grid.SetColumn(refreshButton, 1);
        statusRow.Children.Add(countStack);
        statusRow.Children.Add(refreshButton);

        var statusSection = SettingsLayoutKit.Section("Status", new UIElement[]
        {
            _fetchText,
            _errorText,
            statusRow,
        });

        // Clicking in the calendar list or the Status section closes the
        // provider panel.
        calendarsSection.PreviewMouseLeftButtonDown += (_, _) => CloseProvider();
        statusSection.PreviewMouseLeftButtonDown += (_, _) => CloseProvider();

        var stack = SettingsLayoutKit.VStack(SettingsLayoutKit.SectionGap, new UIElement[]
        {
            connectSection,
            calendarsSection,
            statusSection,
        });

        // The scroll page's second argument is infinite, so no finite maximum is passed for the
        // page content.
        Content = SettingsLayoutKit.ScrollPage(stack, double.PositiveInfinity);

        // Spinner and message are created after the layout because they have no home until
        // BuildProviderPanel places them in its Validate row.
        _validateSpinner = SettingsLayoutKit.Caption("Checking...");
        _validateMessage = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = IndigoTheme.UiMedium,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        // Subscriptions are paired with Unloaded, so the tab holds no store or calendar event
        // handlers while it is off screen. The rebuild on load catches changes made while it was
        // unloaded.
        Loaded += (_, _) =>
        {
            _store.PropertyChanged += OnStoreChanged;
            _scheduler.Calendar.MeetingsChanged += OnMeetingsChanged;
            _statusTimer.Start();
            RebuildCalendars();
            UpdateStatus();
        };
        Unloaded += (_, _) =>
        {
            _store.PropertyChanged -= OnStoreChanged;
            _scheduler.Calendar.MeetingsChanged -= OnMeetingsChanged;
            _statusTimer.Stop();
        };
        // Tick is hooked once here, while Start and Stop follow Loaded and Unloaded, so repeated
        // loads never add a second handler.
        _statusTimer.Tick += (_, _) => UpdateStatus();

        // Fills the list and status before the first Loaded so the content is not empty when first
        // measured.
        RebuildCalendars();
        UpdateStatus();
    }

    private static string DisplayName(Provider p) => p switch
    {
        Provider.Google => "Google",
        Provider.Microsoft => "Microsoft",
        Provider.Yahoo => "Yahoo",
        _ => "Apple",
    };

    private static string OpenTitle(Provider p) => p switch
    {
        Provider.Google => "Open Google Calendar",
        Provider.Microsoft => "Open Outlook Calendar",
        Provider.Yahoo => "Open Yahoo Calendar",
        _ => "Open iCloud Calendar",
    };

    private static string OpenUrl(Provider p) => p switch
    {
        Provider.Google => "https://calendar.google.com/calendar/u/0/r/settings",
        Provider.Microsoft => "https://outlook.live.com/calendar/",
        Provider.Yahoo => "https://calendar.yahoo.com/",
        _ => "https://www.icloud.com/calendar/",
    };

    private static string[] Steps(Provider p) => p switch
    {
        Provider.Google => new[]
        {
            "In the left sidebar, under 'Settings for my calendars', click the calendar you want — this is the step people miss.",
            "Scroll down to the 'Integrate calendar' section.",
            "Copy the link shown under 'Secret address in iCal format'.",
            "Paste it in the URL field below, then click Validate.",
        },
        Provider.Microsoft => new[]
        {
            "Open Settings (the gear icon, top-right), then Calendar, then 'Shared calendars'.",
            "Under 'Publish a calendar', pick the calendar you want and set it to 'Can view all details'.",
            "Click Publish, then copy the ICS link it gives you.",
            "Paste it in the URL field below, then click Validate.",
        },
        Provider.Yahoo => new[]
        {
            "In the left sidebar, select the calendar you want, then open its menu (the small arrow beside its name).",
            "Choose Share, then 'Get the iCal link'.",
            "Copy the link.",
            "Paste it in the URL field below, then click Validate.",
        },
        _ => new[]
        {
            "In the left sidebar, hover over the calendar you want and click the share icon next to its name.",
            "Turn on 'Public Calendar'.",
            "Click 'Copy Link'.",
            "Paste it in the URL field below, then click Validate.",
        },
    };

    // An unparsable URL gives "Calendar"; a parsed one is named by its provider.
    private static string DefaultName(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? Dropdown.DropdownFormat.ProviderName(u) : "Calendar";

    // --- Provider tiles — a logo ABOVE the name, not letter chips ---

    private ChipTile MakeTile(Provider p)
    {
        // Selected tiles use a lavender stroke over the line fill; hover uses the line colour at
        // half opacity.
        var tile = new ChipTile
        {
            CornerRadius = new CornerRadius(12),
            SelectedFill = IndigoTheme.LineBrush,
            HoverFill = IndigoTheme.Brush(IndigoTheme.Line, 0.5),
            RestStroke = IndigoTheme.LineBrush,
            SelectedStroke = IndigoTheme.LavenderBrush,
            Padding = new Thickness(0, 8, 0, 8),
        };
        // The automation name lets assistive tools announce the tile by provider name, since its
        // visible content is a logo plus text.
        tile.SetAutomation(DisplayName(p));
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var logo = Logo(p);
        // Every logo is forced to 52 by 52, and the inner margins and font sizes in Logo are sized
        // against that box.
        logo.Width = 52;
        logo.Height = 52;
        stack.Children.Add(logo);
        var label = new TextBlock
        {
            Text = DisplayName(p),
            Foreground = IndigoTheme.TextBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        IndigoTheme.ApplyUi(label, 12, FontWeights.Bold);
        stack.Children.Add(label);
        tile.Child = stack;
        // Clicking a tile toggles its panel, because SelectProvider closes it when the same
        // provider is picked again.
        tile.Clicked += () => SelectProvider(p);
        return tile;
    }

    // The brand logos, approximated.
    private static FrameworkElement Logo(Provider p)
    {
        // A Grid with no rows or columns stacks its children in the same cell, so later children
        // draw on top of the card background added first.
        var logo = new Grid();
        switch (p)
        {
            // Google Calendar: white card, spectrum "G".
            case Provider.Google:
            {
                logo.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brushes.White,
                    BorderBrush = BrandPalette.BrushWithOpacity(Colors.Black, 0.08),
                    BorderThickness = new Thickness(0.5),
                });
                // The gradient runs diagonally from top-left to bottom-right and is used as the
                // letter's foreground, so the colour bands cross the glyph.
                var grad = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                };
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(66, 133, 245), 0.0));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(51, 168, 82), 0.38));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(252, 189, 5), 0.68));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(235, 66, 54), 1.0));
                logo.Children.Add(new TextBlock
                {
                    Text = "G",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 34,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = grad,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                break;
            }
            // Outlook Calendar: white card, four coloured squares with a gap.
            case Provider.Microsoft:
            {
                logo.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Brushes.White,
                    BorderBrush = BrandPalette.BrushWithOpacity(Colors.Black, 0.08),
                    BorderThickness = new Thickness(0.5),
                });

                // A three-by-three grid whose middle row and column are 3-pixel gutters. With a
                // 13-pixel margin inside the 52-pixel logo, 26 pixels remain, so each square is
                // (26 - 3) / 2 = 11.5 pixels on a side.
                var squares = new Grid { Margin = new Thickness(13) };
                squares.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                squares.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
                squares.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                squares.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                squares.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
                squares.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                void AddSquare(int col, int row, byte r, byte g, byte b)
                {
                    var c = new Rectangle
                    {
                        Fill = new SolidColorBrush(Color.FromRgb(r, g, b)),
                    };
                    Grid.SetColumn(c, col);
                    Grid.SetRow(c, row);
                    squares.Children.Add(c);
                }

                // Squares go only in the corner cells (0 and 2), leaving the gutter cells empty.
                AddSquare(0, 0, 242, 92, 51);
                AddSquare(2, 0, 125, 199, 69);
                AddSquare(0, 2, 0, 166, 237);
                AddSquare(2, 2, 255, 181, 26);

                logo.Children.Add(squares);
                break;
            }
            // Yahoo Calendar: purple rounded square, white "Y!".
            case Provider.Yahoo:
            {
                logo.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromRgb(92, 0, 158)),
                });
                logo.Children.Add(new TextBlock
                {
                    Text = "Y!",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 28,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                break;
            }
            // Apple (iCloud) Calendar: black squircle, white apple with a leaf.
            default:
            {
                logo.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                });

                // Simplified apple body (a rounded shape with a dip on top).
                var body = new Path
                {
                    Data = Geometry.Parse("M12,6.5 C10.5,5.2 8.2,5 6.8,6.6 C4.8,8.8 5.4,13 7.2,15.8 C8.2,17.3 9.4,19 11,18.9 C11.8,18.9 12.2,18.4 13,18.4 C13.8,18.4 14.2,18.9 15,18.9 C16.6,18.9 17.8,17.3 18.8,15.8 C19.4,14.9 19.8,14 20,13.2 C18.3,12.6 17.2,11 17.2,9.2 C17.2,7.7 18,6.7 18.8,6.1 C17.4,4.8 14.3,4.7 12,6.5 Z"),
                    Fill = Brushes.White,
                    Stretch = Stretch.Uniform,
                    Width = 26,
                    Height = 26,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                };

                // The leaf is centred like the body, then its 24-pixel bottom margin lifts it
                // above the body and the 4-pixel left margin shifts it right.
                var leaf = new Path
                {
                    Data = Geometry.Parse("M14.2,2 C14.2,3.3 13.4,4.6 12.2,5 C12,3.6 12.8,2.4 14.2,2 Z"),
                    Fill = Brushes.White,
                    Stretch = Stretch.Uniform,
                    Width = 6,
                    Height = 7,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 24),
                };

                logo.Children.Add(body);
                logo.Children.Add(leaf);
                break;
            }
        }

        return logo;
    }

    /// <summary>
    /// Selecting a provider puts everything that provider needs in an inline
    /// panel pinned BELOW the tile row: its step-by-step instructions above
    /// the URL / name fields. Picking it again closes it; picking another
    /// provider replaces it.
    /// </summary>
    private void SelectProvider(Provider p)
    {
        // Re-picking the open provider closes the panel instead of rebuilding it.
        if (_selected == p) { CloseProvider(); return; }
        _selected = p;
        // A message from an earlier attempt is cleared so it does not show under a newly chosen
        // provider.
        _validateMessage.Text = "";
        // The panel is rebuilt from scratch on each pick, so the URL and name fields start empty
        // for every provider.
        BuildProviderPanel(p);
        _providerPanel.Visibility = Visibility.Visible;
        UpdateTiles();
    }

    private void CloseProvider()
    {
        if (_selected is null) return;
        _selected = null;
        _providerPanel.Visibility = Visibility.Collapsed;
        UpdateTiles();
    }

    private void UpdateTiles()
    {
        // Exactly one tile, or none when _selected is null, ends up selected.
        foreach (var (provider, tile) in _tiles)
        {
            tile.IsSelected = _selected == provider;
        }
    }

    private void BuildProviderPanel(Provider p)
    {
        // The spinner and message outlive the rebuild.
        foreach (var keep in new FrameworkElement[] { _validateSpinner, _validateMessage })
        {
            // A WPF element may have only one parent. Children.Clear below removes just the direct
            // children of the provider panel, leaving these two inside the old Validate row (or
            // wherever a save moved the message), and adding them to the new row would then throw.
            // They are detached from whatever Panel holds them first.
            if (keep.Parent is Panel parent)
            {
                parent.Children.Remove(keep);
            }
        }

        _providerPanel.Children.Clear();

        // Steps start collapsed, so the panel first shows only the toggle and the fields.
        var steps = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        var stepTexts = Steps(p);
        for (int i = 0; i < stepTexts.Length; i++)
        {
            // Each step row has a 22-pixel number column and a star text column; every row but the
            // first gets an 8-pixel gap above it.
            var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var num = SettingsLayoutKit.Caption($"{i + 1}.");
            Grid.SetColumn(num, 0);
            var txt = SettingsLayoutKit.Caption(stepTexts[i]);
            Grid.SetColumn(txt, 1);
            row.Children.Add(num);
            row.Children.Add(txt);
            steps.Children.Add(row);
        }

        var openButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The button opens the provider's calendar page in the default browser; failures to launch
        // are swallowed in OpenInBrowser.
        openButtons.Children.Add(SettingsLayoutKit.Pill(
            OpenTitle(p), () => OpenInBrowser(OpenUrl(p)), IndigoButtonKind.Primary));
        steps.Children.Add(openButtons);

        // Clickable "<Provider> Instructions" toggle at the TOP of the panel,
        // with a chevron that rotates as the steps open and close.
        var chevron = new Path
        {
            Data = Geometry.Parse("M2,1 L6,5 L2,9"),
            Stroke = SettingsLayoutKit.Muted,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 8,
            Height = 10,
            Stretch = Stretch.Fill,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(0),
            Margin = new Thickness(0, 0, 8, 0),
        };

        var toggleLabel = new TextBlock
        {
            Text = DisplayName(p) + " Instructions",
            Foreground = SettingsLayoutKit.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        };
        IndigoTheme.ApplyUi(toggleLabel, 14, FontWeights.SemiBold);

        var toggleRow = new StackPanel { Orientation = Orientation.Horizontal };
        toggleRow.Children.Add(chevron);
        toggleRow.Children.Add(toggleLabel);

        var toggle = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = toggleRow,
            Padding = new Thickness(0, 2, 0, 2),
        };

        toggle.MouseLeftButtonUp += (_, _) =>
        {
            // The state is read from the steps' own visibility, so each click flips it: closed to
            // open shows the steps and turns the chevron 90 degrees, and open to closed reverses
            // both.
            var open = steps.Visibility != Visibility.Visible;
            steps.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.RenderTransform = new RotateTransform(open ? 90 : 0);
        };

        var toggleStack = new StackPanel();
        toggleStack.Children.Add(toggle);
        toggleStack.Children.Add(steps);

        // The out parameters replace the previous boxes, and their handlers are wired below on the
        // new instances only.
        var urlField = SettingsLayoutKit.PlaceholderBox("Paste your calendar URL", out _urlBox);
        var nameField = SettingsLayoutKit.PlaceholderBox("Calendar name", out _nameBox);

        // Validate is disabled until the URL field has text in it.
        _urlBox.TextChanged += (_, _) => UpdateValidateState();
        // Enter in either field runs the same validation as the button. Marking the key handled
        // stops it being processed further, and the _validating guard ignores a press while a
        // check runs.
        _urlBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ValidateClicked();
            }
        };
        _nameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ValidateClicked();
            }
        };

        _validateButton = SettingsLayoutKit.Pill("Validate", ValidateClicked, IndigoButtonKind.Primary);
        var validateRow = new StackPanel { Orientation = Orientation.Horizontal };
        validateRow.Children.Add(_validateButton);

        // The spinner goes to the right of Validate while a check runs.
        _validateSpinner.VerticalAlignment = VerticalAlignment.Center;
        _validateSpinner.Margin = new Thickness(10, 0, 0, 0);
        _validateSpinner.Visibility = Visibility.Collapsed;
        validateRow.Children.Add(_validateSpinner);

        _validateMessage.Margin = new Thickness(10, 0, 0, 0);
        validateRow.Children.Add(_validateMessage);

        // Rows are spaced 12 pixels apart in order: instructions, URL, name, then Validate with
        // its spinner and message.
        SettingsLayoutKit.AddRows(_providerPanel, 12, new UIElement[]
        {
            toggleStack,
            urlField,
            nameField,
            validateRow,
        });

        _providerPanel.Margin = new Thickness(0, 12, 0, 0);
        // Sets Validate's initial state; with an empty URL box it starts disabled.
        UpdateValidateState();
    }

    // Validate stays disabled until the URL field has text in it.
    private void UpdateValidateState()
    {
        if (_validateButton is null) return;
        // Whitespace-only input counts as empty, so "   " keeps the button disabled.
        _validateButton.IsEnabled = !_validating && _urlBox.Text.Trim().Length > 0;
        _validateSpinner.Visibility = _validating ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMessage(bool? ok, string text)
    {
        // Null clears the text. True prefixes a check mark and uses the sage brush; false prefixes
        // a warning sign and uses the quit brush, which null also gets, though its text is empty.
        if (ok is null) _validateMessage.Text = "";
        else _validateMessage.Text = (ok.Value ? "✓ " : "⚠ ") + text;
        _validateMessage.Foreground = ok == true ? IndigoTheme.SageBrush : IndigoTheme.QuitBrush;
    }

    /// <summary>
    /// Exceptions escaping an async void method would go to the dispatcher. This catch also resets
    /// _validating, so a failure cannot leave Validate disabled with the spinner showing.
    /// </summary>
    private async void ValidateClicked()
    {
        try
        {
            await ValidateAndSaveAsync();
        }
        catch (Exception e)
        {
            _validating = false;
            UpdateValidateState();
            ShowMessage(false, e.Message);
        }
    }

    private async System.Threading.Tasks.Task ValidateAndSaveAsync()
    {
        if (_validating) return;
        ShowMessage(null, "");

        var trimmed = _urlBox.Text.Trim();
        if (trimmed.Length == 0) return;

        // Only absolute https, webcal and webcals URLs pass; plain http or a relative path is
        // rejected before any network call.
        var isValidFormat = Uri.TryCreate(trimmed, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == "webcal" || u.Scheme == "webcals");
        if (!isValidFormat)
        {
            ShowMessage(false, "URL must start with https:// or webcal://");
            return;
        }

        // Duplicate URL check happens BEFORE validation runs so we don't
        // waste a network round-trip on something we already have.
        if (_store.CalendarUrls.Any(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            ShowMessage(false, "This calendar is already in your list.");
            return;
        }

        // From here until the result arrives, Validate is disabled and the spinner is visible.
        _validating = true;
        UpdateValidateState();

        (bool reachable, string? error, int eventCount) result;
        try
        {
            // A thrown exception is folded into an unreachable result with its message, so both
            // kinds of failure take the same path below.
            result = await CalendarService.TestFeedAsync(trimmed);
        }
        catch (Exception e)
        {
            result = (false, e.Message, 0);
        }

        _validating = false;
        UpdateValidateState();
        // A rejected feed returns before anything is written to the store.
        if (!result.reachable)
        {
            ShowMessage(false, result.error ?? "Could not read that calendar.");
            return;
        }

        var manualName = _nameBox.Text.Trim();
        // The name is chosen in order: the typed name, then the open provider's display name, then
        // DefaultName from the URL. For example, an empty name box with the Yahoo tile open saves
        // the name "Yahoo".
        var displayName = manualName.Length > 0
            ? manualName
            : (_selected is Provider p ? DisplayName(p) : DefaultName(trimmed));

        // The store's own result is checked too, and a false return is reported as a duplicate.
        bool added = _store.AddCalendarUrl(trimmed, displayName);
        if (!added)
        {
            ShowMessage(false, "This calendar is already in your list.");
            return;
        }

        _store.HasCompletedOnboarding = true;
        ShowMessage(true, $"Saved — found {result.eventCount} event(s).");
        // Clearing the URL box fires TextChanged, which disables Validate again.
        _urlBox.Text = "";
        _nameBox.Text = "";
        // The success text is captured here and written back after the message is moved below.
        var keepMessage = _validateMessage.Text;

        _selected = null;
        _providerPanel.Visibility = Visibility.Collapsed;
        // The message moves out of the closed panel to show under it; the next panel build takes
        // it back.
        ((Panel)_validateMessage.Parent).Children.Remove(_validateMessage);
        ((Panel)_providerPanel.Parent).Children.Add(_validateMessage);
        UpdateTiles();
        _validateMessage.Text = keepMessage;

        // Triggers a fetch so the new feed's meetings load. If the store raises a change for
        // CalendarUrls, the list is rebuilt by OnStoreChanged.
        _scheduler.RefreshNow();
    }

    private static void OpenInBrowser(string url)
    {
        // UseShellExecute hands the URL to the operating system's default handler, which is needed
        // to open a web address through Process.Start.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* browser unavailable — nothing useful to surface */ }
    }

    // Rows of saved ICS calendars, each with an editable display name.
    // Added/removed rows rebuild the whole list; rename edits go straight
    // through SettingsStore.SetCalendarName.
    private void RebuildCalendars()
    {
        _calendarsHost.Children.Clear();

        // The store's URLs are copied into a list once, and rows are built in that order.
        var urls = _store.CalendarUrls.ToList();
        // An empty store shows a prompt instead of an empty section.
        if (urls.Count == 0)
        {
            _calendarsHost.Children.Add(SettingsLayoutKit.Caption(
                "No calendars yet. Pick a provider above to add one."));
            return;
        }

        var rows = new List<UIElement>();
        foreach (var url in urls) rows.Add(CalendarRow(url));
        SettingsLayoutKit.AddRows(_calendarsHost, 14, rows);
    }

    private UIElement CalendarRow(string url)
    {
        // A custom name from the store wins; with none set, the name comes from DefaultName.
        var display = _store.CalendarName(url) ?? DefaultName(url);
        // The secondary text is the URL's host, falling back to the whole URL when it does not
        // parse or has an empty host.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Length > 0
            ? u.Host
            : url;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Edit mode replaces this row's name text with a text box and a Save button; every other
        // row renders normally.
        if (_editingUrl == url)
        {
            // The box is seeded from _editDraft, so a rebuild mid-edit keeps what was typed.
            var box = SettingsLayoutKit.OnSurface(new TextBox { Text = _editDraft, Width = 220 });
            IndigoTheme.ApplyUi(box, 14, FontWeights.SemiBold);
            box.TextChanged += (_, _) => _editDraft = box.Text;
            // Enter saves through SaveName; Escape drops edit mode and rebuilds without writing to
            // the store, discarding the draft.
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    SaveName(url);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    _editingUrl = null;
                    RebuildCalendars();
                }
            };
            // Focus and selection wait for Loaded because the box is not yet in the visual tree
            // when built.
            box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            content.Children.Add(box);

            var saveBtn = SettingsLayoutKit.Pill("Save", () => SaveName(url), IndigoButtonKind.Primary);
            saveBtn.Margin = new Thickness(10, 0, 0, 0);
            content.Children.Add(saveBtn);
        }
        else
        {
            var name = new TextBlock
            {
                Text = display,
                Foreground = IndigoTheme.TextBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            IndigoTheme.ApplyUi(name, 14, FontWeights.SemiBold);

            var sep = new TextBlock
            {
                Text = "—",
                Foreground = IndigoTheme.Brush(IndigoTheme.Muted, 0.7),
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            IndigoTheme.ApplyUi(sep, 14, FontWeights.Medium);

            var hostText = new TextBlock
            {
                Text = host,
                Foreground = SettingsLayoutKit.Muted,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 280,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = url,
            };
            IndigoTheme.ApplyUi(hostText, 14, FontWeights.SemiBold);

            // Entering rename seeds the draft with the displayed name, marks this URL as edited
            // and redraws the list so this row comes back as a text box.
            var renameBtn = SettingsLayoutKit.IconButton(
                SettingsLayoutKit.PencilPath,
                "Rename this calendar",
                () =>
                {
                    _editDraft = display;
                    _editingUrl = url;
                    RebuildCalendars();
                },
                13,
                null);
            renameBtn.Margin = new Thickness(6, 0, 0, 0);

            content.Children.Add(name);
            content.Children.Add(sep);
            content.Children.Add(hostText);
            content.Children.Add(renameBtn);
        }

        Grid.SetColumn(content, 0);
        row.Children.Add(content);

        // Removing the row being edited clears edit mode first, so no stale URL is left in
        // _editingUrl. The store change redraws the list through OnStoreChanged, and the scheduler
        // refresh drops the removed feed's meetings.
        var removeButton = SettingsLayoutKit.Pill("Remove", () =>
        {
            if (_editingUrl == url) _editingUrl = null;
            _store.RemoveCalendarUrl(url);
            _scheduler.RefreshNow();
        }, IndigoButtonKind.Destructive);
        removeButton.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(removeButton, 1);
        row.Children.Add(removeButton);

        return row;
    }

    private void SaveName(string url)
    {
        var trimmed = _editDraft.Trim();
        // A blank draft stores null, which clears the custom name so the row falls back to
        // DefaultName.
        _store.SetCalendarName(url, trimmed.Length == 0 ? null : trimmed);
        _editingUrl = null;
        RebuildCalendars();
    }

    // Refresh now — re-fetches every saved calendar.
    private void RefreshNow()
    {
        // Recording the click time before refreshing lets UpdateStatus show "Fetching…" at once,
        // even before the scheduler reports anything.
        _refreshClickedAt = DateTime.Now;
        UpdateStatus();
        _scheduler.RefreshNow();
    }

    private void UpdateStatus()
    {
        var cal = _scheduler.Calendar;
        var error = cal.LastError;
        // A null error gives empty text. An empty-string error still gets the warning prefix, but
        // the line is collapsed because visibility tests for null or empty.
        _errorText.Text = error is null ? "" : "⚠ " + error;
        _errorText.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
        _countText.Text = $"{cal.Meetings.Count} meeting(s) loaded in the active window";

        // "Fetching…" shows for up to four seconds after a Refresh click while no fetch has
        // finished since the click. For example, with a click at 10:00:00 and LastFetched still
        // 09:59:50, it shows until a newer fetch lands or the 2-second timer ticks after 10:00:04.
        bool isFetching = _refreshClickedAt is DateTime clicked
            && (DateTime.Now - clicked).TotalSeconds < 4
            && (cal.LastFetched is null || cal.LastFetched is DateTime done && done < clicked);
        if (isFetching)
        {
            _fetchText.Text = "Fetching…";
            _fetchText.Visibility = Visibility.Visible;
            return;
        }

        // "T" is the long time pattern of the current culture. With no fetch yet, the text is
        // empty and the line collapses.
        _fetchText.Text = cal.LastFetched is DateTime d ? $"Last updated {d:T}" : "";
        _fetchText.Visibility = string.IsNullOrEmpty(_fetchText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnMeetingsChanged(object? sender, EventArgs e)
    {
        // The calendar may raise MeetingsChanged on a non-UI thread, so the update is queued to
        // the dispatcher unless already on it.
        if (Dispatcher.CheckAccess()) UpdateStatus();
        else Dispatcher.BeginInvoke(new Action(UpdateStatus));
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to calendar URLs or names redraw the list; other store properties are
        // ignored. A null property name is also ignored, because it matches neither name.
        if (e.PropertyName != nameof(SettingsStore.CalendarUrls)
            && e.PropertyName != nameof(SettingsStore.CalendarNames))
        {
            return;
        }

        // A rebuild recreates every row and reads _editingUrl and _editDraft, so an open rename
        // box survives a store change with its draft intact.
        if (Dispatcher.CheckAccess()) RebuildCalendars();
        else Dispatcher.BeginInvoke(new Action(RebuildCalendars));
    }
}
