/*
 * Builds the countdown screen for one CountdownLayout as a clipped Grid. Children are added in
 * paint order: a background chosen by layout, an optional ambient layer (orbits for Trace, a sweep
 * for Leader), and last an eleven-row content grid holding the eyebrow capsule, meeting title,
 * clock visual, buttons and footer. The buttons forward to the view model's Minimize, JoinNow and
 * Cancel. While the control is loaded it listens to the view model. Under the Colors theme, each
 * change of Remaining derives a new palette, and ApplyPalette repaints the elements kept in
 * fields. On the Leader layout, size and layout events keep the leader's screen height and the
 * sweep's centre in step.
 */
namespace Valdemex.Countdown
{
  using Valdemex.Controls;
  using Valdemex.Countdown.Layouts;
  using Valdemex.Models;
  using Valdemex.Services;
  using Valdemex.Theme;
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Shapes;
  
  
  /// <summary>The in-window countdown: one visual per layout.</summary>
  public sealed class CountdownScreenControl : UserControl
  {
    
    /// <summary>
    /// Supplies the starting Remaining and the meeting shown, receives the button actions, and is
    /// subscribed to only between Loaded and Unloaded.
    /// </summary>
    private readonly CountdownViewModel _vm;
    
    private readonly SettingsStore _settings;
    
    private readonly CountdownLayout _layout;
    
    /// <summary>
    /// OnVm rebuilds the palette only when this is ColorThemeID.Colors. Other themes keep the
    /// palette chosen in the constructor.
    /// </summary>
    private readonly ColorThemeID _theme;
    
    private readonly bool _embedded;
    
    /// <summary>
    /// Replaced by each ApplyPalette call. It starts as the palette for the view model's Remaining
    /// at construction.
    /// </summary>
    private BrandPalette _palette;
    
    /// <summary>
    /// Null for the Coin and Unloading layouts, which draw their own background controls;
    /// ApplyPalette checks for null before repainting it.
    /// </summary>
    private readonly Rectangle _bg;
    
    /// <summary>
    /// Created only for the Ring layout.
    /// </summary>
    private readonly DefaultVignetteElement _vignette;
    
    /// <summary>
    /// Created only for the Trace layout.
    /// </summary>
    private readonly TraceOrbitElement _orbits;
    
    /// <summary>
    /// Created only for the Leader layout. UpdateLeaderCenter keeps its Center on the leader clock.
    /// </summary>
    private readonly LeaderSweepElement _sweep;
    
    /// <summary>
    /// Set only for the Leader layout. It also receives the screen height from SizeChanged.
    /// </summary>
    private readonly LeaderLayoutControl _leader;
    
    /// <summary>
    /// Set only when the layout is none of Trace, Leader, Coin or Unloading.
    /// </summary>
    private readonly DefaultRingLayout _ring;
    
    private readonly Border _eyebrowCapsule;
    
    private readonly DefaultPulsingDot _dotLeft;
    
    private readonly DefaultPulsingDot _dotRight;
    
    private readonly DefaultTrackedText _eyebrowText;
    
    private readonly IndigoScreenButton _hide;
    
    private readonly IndigoScreenButton _join;
    
    private readonly DefaultTrackedText _footer;

    public CountdownScreenControl(CountdownViewModel vm, SettingsStore settings, CountdownLayout layout, ColorThemeID theme, bool embedded)
    {
      Grid screen;
      Grid contentGrid;
      StackPanel buttonRow;
      StackPanel panel;
      Button decline;
      this._vm = vm;
      this._settings = settings;
      this._layout = layout;
      this._theme = theme;
      this._embedded = embedded;
      // Taken from the view model's current Remaining, so a Colors theme opens in the colour that
      // matches the time already left.
      this._palette = theme.Palette(vm.Remaining);
      BrandPalette palette = this._palette;
      screen = new Grid();
      screen.ClipToBounds = true;
      if (layout == CountdownLayout.Coin)
      {
        screen.Children.Add(new CoinBackgroundControl(palette));
      }
      else
      {
        if (layout == CountdownLayout.Unloading)
        {
          screen.Children.Add(new UnloadingBackgroundControl(vm, palette, embedded));
        }
        else
        {
          // Held in a field so ApplyPalette can swap its gradient. With hit testing off, the
          // rectangle takes no mouse input.
          this._bg = new Rectangle();
          this._bg.Fill = palette.BackgroundGradient;
          this._bg.IsHitTestVisible = false;
          screen.Children.Add(this._bg);
          if (layout == CountdownLayout.Ring)
          {
            this._vignette = new DefaultVignetteElement(palette.Accent);
            screen.Children.Add(this._vignette);
          }
        }
      }
      // The Trace and Leader screens each carry an ambient layer. They ride above the background, below the content.
      if (layout == CountdownLayout.Trace)
      {
        this._orbits = new TraceOrbitElement(palette.Deep, palette.Deeper);
        screen.Children.Add(this._orbits);
      }
      if (layout == CountdownLayout.Leader)
      {
        this._sweep = new LeaderSweepElement(vm, palette.Accent);
        screen.Children.Add(this._sweep);
      }
      // The content column — padded 60 on each side, the title 90 under the top edge, with flexible gaps around the clock.
      contentGrid = new Grid();
      contentGrid.Margin = new Thickness(60d, 0d, 60d, 0d);
      // Minimum height of the two star rows around the clock. Leader lets them shrink to 8, while
      // other layouts keep at least 30.
      double flex = layout == CountdownLayout.Leader ? 8 : 30;
      // Row indices: 0 top 90, 1 eyebrow, 2 gap 24, 3 title, 4 flex, 5 clock, 6 flex, 7 buttons, 8
      // gap 28, 9 footer, 10 bottom 36. Both flex rows have star weight 1 and split leftover
      // height equally, so 200 spare pixels give 100 above and 100 below the clock.
      contentGrid.RowDefinitions.Add(Fixed(90d));
      contentGrid.RowDefinitions.Add(Auto());
      contentGrid.RowDefinitions.Add(Fixed(24d));
      contentGrid.RowDefinitions.Add(Auto());
      contentGrid.RowDefinitions.Add(Flex(flex));
      contentGrid.RowDefinitions.Add(Auto());
      contentGrid.RowDefinitions.Add(Flex(flex));
      contentGrid.RowDefinitions.Add(Auto());
      contentGrid.RowDefinitions.Add(Fixed(28d));
      contentGrid.RowDefinitions.Add(Auto());
      contentGrid.RowDefinitions.Add(Fixed(36d));
      // Pre-start.
      this._dotLeft = new DefaultPulsingDot(palette.Mint);
      this._dotRight = new DefaultPulsingDot(palette.Mint);
      this._eyebrowText = new DefaultTrackedText();
      this._eyebrowText.FontFamily = IndigoTheme.Ui(FontWeights.Bold);
      this._eyebrowText.FontWeight = IndigoTheme.UiWeight(FontWeights.Bold);
      this._eyebrowText.FontSize = 13d;
      this._eyebrowText.Tracking = 3d;
      this._eyebrowText.Foreground = palette.MintBrush;
      this._eyebrowText.Text = "MEETING STARTING";
      this._eyebrowText.VerticalAlignment = VerticalAlignment.Center;
      this._eyebrowText.Margin = new Thickness(12d, 0d, 12d, 0d);
      panel = new StackPanel();
      panel.Orientation = Orientation.Horizontal;
      this._dotLeft.VerticalAlignment = VerticalAlignment.Center;
      this._dotRight.VerticalAlignment = VerticalAlignment.Center;
      panel.Children.Add(this._dotLeft);
      panel.Children.Add(this._eyebrowText);
      panel.Children.Add(this._dotRight);
      this._eyebrowCapsule = new Border();
      this._eyebrowCapsule.CornerRadius = new CornerRadius(16d);
      this._eyebrowCapsule.Padding = new Thickness(18d, 9d, 18d, 9d);
      // A 12% opacity wash of the palette's Light colour. ApplyPalette rebuilds it the same way.
      this._eyebrowCapsule.Background = BrandPalette.BrushWithOpacity(palette.Light, 0.12);
      this._eyebrowCapsule.HorizontalAlignment = HorizontalAlignment.Center;
      this._eyebrowCapsule.Child = panel;
      Pill.SetIsPill(this._eyebrowCapsule, true);
      Place(contentGrid, this._eyebrowCapsule, 1);
      DefaultTrackedText title = new DefaultTrackedText();
      title.FontFamily = IndigoTheme.Display(FontWeights.Bold);
      title.FontWeight = IndigoTheme.DisplayWeight(FontWeights.Bold);
      title.FontSize = 44d;
      title.Tracking = -0.88d;
      title.Foreground = IndigoTheme.Fixed.TextBrush;
      title.Wrap = true;
      // The title wraps within 800 wide and is capped at two lines. Its brush comes from the fixed
      // theme, so palette changes leave it alone.
      title.MaxLines = 2;
      title.LineSpacing = 2d;
      title.MaxWidth = 800d;
      title.Margin = new Thickness(40d, 0d, 40d, 0d);
      title.HorizontalAlignment = HorizontalAlignment.Center;
      title.Text = vm.Meeting.Title;
      Place(contentGrid, title, 3);
      // Only the Leader and Ring visuals are stored in fields for ApplyPalette. The Trace, Coin
      // and Unloading visuals keep the palette they were built with.
      FrameworkElement clockVisual;
      if (layout == CountdownLayout.Trace)
      {
        clockVisual = new TraceDigitsControl(vm);
      }
      else if (layout == CountdownLayout.Leader)
      {
        this._leader = new LeaderLayoutControl(vm, palette);
        clockVisual = this._leader;
      }
      else if (layout == CountdownLayout.Coin)
      {
        clockVisual = new CoinLayoutControl(vm, palette);
      }
      else if (layout == CountdownLayout.Unloading)
      {
        clockVisual = new UnloadingLayoutControl(vm, palette);
      }
      else
      {
        this._ring = new DefaultRingLayout(vm, palette);
        clockVisual = this._ring;
      }
      clockVisual.HorizontalAlignment = HorizontalAlignment.Center;
      clockVisual.VerticalAlignment = VerticalAlignment.Center;
      Place(contentGrid, clockVisual, 5);
      // Hide / Join / Decline / attribution.
      this._hide = new IndigoScreenButton("Hide screen", IndigoScreenButtonKind.Secondary, palette, false, 150d);
      // The left margin makes the gap between the two buttons, because Hide is added after Join in
      // the row.
      this._hide.Margin = new Thickness(14d, 0d, 0d, 0d);
      this._hide.ToolTip = "Shrink the countdown to a small widget in the corner — it keeps running.";
      this._hide.Click += delegate(object _, RoutedEventArgs _)
      {
        this._vm.Minimize();
      };
      this._join = new IndigoScreenButton("Join Now", IndigoScreenButtonKind.Primary, palette, false, 150d);
      this._join.ToolTip = "Open the meeting link now and dismiss this countdown.";
      // Join is disabled when the meeting has no URL.
      this._join.IsEnabled = vm.Meeting.MeetingUrl != null;
      this._join.Click += delegate(object _, RoutedEventArgs _)
      {
        this._vm.JoinNow();
      };
      this._footer = new DefaultTrackedText();
      this._footer.FontFamily = IndigoTheme.Ui(FontWeights.Normal);
      this._footer.FontWeight = IndigoTheme.UiWeight(FontWeights.Normal);
      this._footer.FontSize = 11d;
      this._footer.Foreground = palette.MutedBrush;
      this._footer.Text = "© 2026 Valdemex. All rights reserved.";
      this._footer.HorizontalAlignment = HorizontalAlignment.Center;
      buttonRow = new StackPanel();
      buttonRow.Orientation = Orientation.Horizontal;
      buttonRow.HorizontalAlignment = HorizontalAlignment.Center;
      buttonRow.Children.Add(this._join);
      buttonRow.Children.Add(this._hide);
      // Cancel on a Reminder countdown snoozes instead. Otherwise it stops the timer, clears the
      // complete, cancel and join handlers, then runs the cancel handler it took first.
      decline = this.MakeDeclineLink();
      decline.Margin = new Thickness(0d, 16d, 0d, 0d);
      decline.Click += delegate(object _, RoutedEventArgs _)
      {
        this._vm.Cancel();
      };
      panel = new StackPanel();
      panel.Orientation = Orientation.Vertical;
      panel.HorizontalAlignment = HorizontalAlignment.Center;
      panel.Children.Add(buttonRow);
      panel.Children.Add(decline);
      Place(contentGrid, panel, 7);
      Place(contentGrid, this._footer, 9);
      screen.Children.Add(contentGrid);
      this.Content = screen;
      // Only the Leader layout has a leader to receive the height. The other layouts ignore this
      // event.
      this.SizeChanged += delegate(object _, SizeChangedEventArgs _)
      {
        if (this._leader != null)
        {
          this._leader.ScreenHeight = this.ActualHeight;
        }
      };
      // LayoutUpdated fires after layout passes, so the sweep centre follows the leader as it
      // moves. UpdateLeaderCenter returns at once on other layouts.
      this.LayoutUpdated += delegate(object _, EventArgs _)
      {
        this.UpdateLeaderCenter();
      };
      // Subscribing on Loaded and unsubscribing on Unloaded means the view model holds no handler
      // to this control while it is out of the tree, and reloading subscribes again exactly once.
      this.Loaded += delegate(object _, RoutedEventArgs _)
      {
        this._vm.PropertyChanged += this.OnVm;
      };
      this.Unloaded += delegate(object _, RoutedEventArgs _)
      {
        this._vm.PropertyChanged -= this.OnVm;
      };
    }

    /// <summary>
    /// Repaints the elements kept in fields. Each null check skips a layer that this layout never
    /// created. The dots, eyebrow, capsule, buttons and footer exist for every layout, so they are
    /// updated without checks.
    /// </summary>
    private void ApplyPalette(BrandPalette p)
    {
      this._palette = p;
      if (this._bg != null)
      {
        this._bg.Fill = p.BackgroundGradient;
      }
      if (this._vignette != null)
      {
        this._vignette.Accent = p.Accent;
      }
      if (this._orbits != null)
      {
        this._orbits.SetColors(p.Deep, p.Deeper);
      }
      if (this._sweep != null)
      {
        this._sweep.Accent = p.Accent;
      }
      if (this._leader != null)
      {
        this._leader.ApplyPalette(p);
      }
      if (this._ring != null)
      {
        this._ring.ApplyPalette(p);
      }
      this._dotLeft.SetColor(p.Mint);
      this._dotRight.SetColor(p.Mint);
      this._eyebrowText.Foreground = p.MintBrush;
      this._eyebrowCapsule.Background = BrandPalette.BrushWithOpacity(p.Light, 0.12);
      this._hide.Palette = p;
      this._join.Palette = p;
      this._footer.Foreground = p.MutedBrush;
    }

    /// <summary>
    /// Remaining is a whole-second ceiling that changes at most once a second, so the palette is
    /// rebuilt at most that often rather than on every 16 ms tick.
    /// </summary>
    private void OnVm(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(CountdownViewModel.Remaining) && _theme == ColorThemeID.Colors)
      {
        this.ApplyPalette(_theme.Palette(this._vm.Remaining));
      }
    }

    /// <summary>Centres the sweep on the leader. No-op when either part is missing or not loaded yet.</summary>
    private void UpdateLeaderCenter()
    {
      // Both parts exist only on the Leader layout. Before both are loaded, their sizes and the
      // translation between them are not meaningful.
      if (this._sweep == null || this._leader == null || !this._leader.IsLoaded || !this._sweep.IsLoaded)
      {
        return;
      }
      try
      {
        // Takes the leader's centre in its own coordinates, for example (150, 100) for a 300 by
        // 200 leader, and maps it into the sweep's coordinates. If TranslatePoint throws
        // InvalidOperationException, the previous Center stays.
        Point centre = new Point(this._leader.ActualWidth / 2d, this._leader.ActualHeight / 2d);
        this._sweep.Center = this._leader.TranslatePoint(centre, this._sweep);
      }
      catch (InvalidOperationException)
      {
      }
    }
    
    private static RowDefinition Fixed(double h)
    {
      RowDefinition r = new RowDefinition();
      r.Height = new GridLength(h);
      return r;
    }
    
    private static RowDefinition Auto()
    {
      RowDefinition r = new RowDefinition();
      r.Height = GridLength.Auto;
      return r;
    }
    
    /// <summary>
    /// Star weight 1 shares spare height with the other flex row. The minimum stops the row from
    /// collapsing when space is tight.
    /// </summary>
    private static RowDefinition Flex(double min)
    {
      RowDefinition r = new RowDefinition();
      r.Height = new GridLength(1d, GridUnitType.Star);
      r.MinHeight = min;
      return r;
    }
    
    /// <summary>
    /// Sets the attached row before adding. Only rows 1, 3, 5, 7 and 9 receive elements.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row)
    {
      Grid.SetRow(element, row);
      grid.Children.Add(element);
    }
    
    /// <summary>The decline link: 14pt, Muted, underlined, no fill; the pointer becomes a hand and the link never takes focus.</summary>
    private Button MakeDeclineLink()
    {
      TextBlock label = new TextBlock();
      label.Text = "Decline meeting";
      label.FontFamily = IndigoTheme.Ui(FontWeights.Normal);
      label.FontWeight = IndigoTheme.UiWeight(FontWeights.Normal);
      label.FontSize = 14d;
      label.Foreground = IndigoTheme.Fixed.MutedBrush;
      label.TextDecorations = TextDecorations.Underline;
      // The template holds only a centred ContentPresenter, so the button shows just its label
      // without the default button chrome. The Background and BorderThickness set below are not
      // drawn by this template.
      ControlTemplate template = new ControlTemplate(typeof(Button));
      FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
      presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
      template.VisualTree = presenter;
      Button b = new Button();
      b.Content = label;
      b.Template = template;
      b.Background = Brushes.Transparent;
      b.BorderThickness = new Thickness(0d);
      b.Cursor = Cursors.Hand;
      b.Focusable = false;
      b.HorizontalAlignment = HorizontalAlignment.Center;
      b.ToolTip = "Dismiss this countdown and don't open the meeting.";
      return b;
    }
  }
}
