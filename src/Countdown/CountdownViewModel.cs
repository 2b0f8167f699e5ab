namespace Valdemex.Countdown
{
  using Valdemex.Models;
  using System;
  using System.ComponentModel;
  using System.Windows.Threading;
  
  
  /// <summary>The countdown's state, ticked by a 16 ms dispatcher timer from the moment Start is called.</summary>
  public sealed class CountdownViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Null until Start; Tick and TimeLeft treat null as not started.
    /// </summary>
    private DateTime? _startedAt;

    public event PropertyChangedEventHandler PropertyChanged;

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public int Remaining { get; private set; }

    public Meeting Meeting { get; }

    /// <summary>
    /// Seconds, possibly fractional. Zero or less is meaningful only for a reminder, which is due
    /// at once.
    /// </summary>
    public double Duration { get; }

    public CountdownKind Kind { get; }

    public bool IsDue { get; private set; }

    public bool UsesMinutes
    {
      get
      {
        // Decided from the full duration, not the time left, so the clock format stays the same
        // for the whole countdown.
        return CountdownFormat.UsesMinutes((int)Math.Ceiling(this.Duration));
      }
    }
    
    public string ClockText
    {
      get
      {
        return CountdownFormat.Clock(this.Remaining, this.UsesMinutes);
      }
    }
    
    public string Title
    {
      get
      {
        return this.Meeting.Title;
      }
    }

    public Action OnComplete { get; set; }

    public Action OnCancel { get; set; }

    public Action OnJoinNow { get; set; }

    public Action OnMinimize { get; set; }

    public Action OnRestore { get; set; }

    public Action OnSnooze { get; set; }

    public Action OnAcknowledge { get; set; }

    /// <summary>0→1 share of the countdown still left.</summary>
    public double Fractional { get; private set; } = 1.0;
    
    /// <summary>
    /// Roughly 60 ticks per second so Fractional animates smoothly. Remaining and ClockText are
    /// raised only when the whole second changes.
    /// </summary>
    private readonly DispatcherTimer _timer = new DispatcherTimer()
    {
      Interval = TimeSpan.FromMilliseconds(16d)
    };

    public CountdownViewModel(Meeting meeting, double duration, CountdownKind kind = CountdownKind.Meeting)
    {
      this.Meeting = meeting;
      this.Duration = duration;
      this.Kind = kind;
      // A meeting countdown shows at least 1 second, so it never opens at zero. A reminder may
      // start at 0 (due). Example: duration 4.2 gives Remaining 5.
      this.Remaining = kind == CountdownKind.Reminder ? Math.Max(0, (int)Math.Ceiling(duration)) : Math.Max(1, (int)Math.Ceiling(duration));
      _timer.Tick += delegate(object _, EventArgs _) { Tick(); };
    }
    
    // The reminder screen reuses the meeting layouts and labels by borrowing a Meeting object.
    public static Meeting StandInFor(Reminder r)
    {
      return new Meeting(r.Id.ToString(), r.Id.ToString(), r.Title, r.FireDate, r.FireDate, null, null, null, r.RepeatRule != ReminderRepeat.Once, null, ParticipationStatus.Accepted);
    }

    /// <summary>Starts the countdown at the current moment.</summary>
    public void Start()
    {
      this._startedAt = DateTime.Now;
      // Stops any earlier run so a second Start restarts from now without a duplicate timer.
      this._timer.Stop();

      // A reminder at (or past) its time is due already — no ticking, straight to the due state.
      if (this.Kind == CountdownKind.Reminder && this.Duration <= 0.0)
      {
        this.Fractional = 0.0;
        this.IsDue = true;
        Raise(nameof(this.Fractional));
        Raise(nameof(this.IsDue));
        return;
      }
      this._timer.Start();
    }

    /// <summary>Cancels: closes without starting the meeting, and hands the cancellation to the owner. A reminder declines by snoozing instead.</summary>
    public void Cancel()
    {
      if (Kind == CountdownKind.Reminder)
      {
        this.Snooze();
        return;
      }
      this._timer.Stop();
      Action cancel = this.OnCancel;
      // Every exit path clears the other handlers before invoking its own. This way only one
      // outcome reaches the owner, even if another action or a late Tick follows.
      OnCancel = null;
      OnComplete = null;
      OnJoinNow = null;
      if (cancel == null)
      {
        return;
      }
      cancel();
    }
    
    /// <summary>The time left at the given instant, so the clock face can move smoothly between whole seconds; without a start time it's the full duration.</summary>
    public double TimeLeft(DateTime at)
    {
      if (this._startedAt.HasValue)
      {
        return Math.Max(0d, this.Duration - (at - this._startedAt.Value).TotalSeconds);
      }
      return this.Duration;
    }
    
    /// <summary>Silent stop: the timer halts and no handler runs.</summary>
    public void Stop()
    {
      this._timer.Stop();
    }
    
    /// <summary>Snoozes: the timer stops and the owner's snooze handler runs.</summary>
    public void Snooze()
    {
      this._timer.Stop();
      Action snooze = this.OnSnooze;
      OnSnooze = null;
      OnAcknowledge = null;
      OnCancel = null;
      OnComplete = null;
      if (snooze == null)
      {
        return;
      }
      snooze();
    }
    
    /// <summary>Ends a reminder countdown's due state: the timer stops and the owner's acknowledge handler runs.</summary>
    public void Acknowledge()
    {
      this._timer.Stop();
      Action ack = this.OnAcknowledge;
      OnSnooze = null;
      this.OnAcknowledge = null;
      OnCancel = null;
      OnComplete = null;
      if (ack == null)
      {
        return;
      }
      ack();
    }

    /// <summary>Joins now: the timer stops and the owner's join handler runs.</summary>
    public void JoinNow()
    {
      this._timer.Stop();
      Action join = this.OnJoinNow;
      OnCancel = null;
      OnComplete = null;
      OnJoinNow = null;
      if (join == null)
      {
        return;
      }
      join();
    }

    public void Minimize()
    {
      OnMinimize?.Invoke();
    }

    public void Restore()
    {
      OnRestore?.Invoke();
    }
    
    private void Tick()
    {
      if (!_startedAt.HasValue)
      {
        return;
      }
      double elapsed = (DateTime.Now - this._startedAt.Value).TotalSeconds;
      double d = Duration;
      // Ceiling keeps the clock on 1 until the last instant. Example: d 10, elapsed 9.3 gives 1.
      int remaining = Math.Max(0, (int)Math.Ceiling(d - elapsed));
      double fractional = d <= 0d ? 0d : Math.Max(0d, Math.Min(1d, 1d - elapsed / d));
      // Changes below 0.001 are ignored to spare bindings the redundant updates.
      if (Math.Abs(fractional - Fractional) > 0.001)
      {
        Fractional = fractional;
        Raise(nameof(this.Fractional));
      }
      if (remaining != Remaining)
      {
        Remaining = remaining;
        Raise(nameof(this.Remaining));
        Raise(nameof(this.ClockText));
      }
      if (elapsed >= d)
      {
        _timer.Stop();
        // A reminder that ran out doesn't close — it turns due and waits to be acknowledged.
        if (this.Kind == CountdownKind.Reminder)
        {
          // Set explicitly, since the last tick may have left Remaining above zero or Fractional
          // at a small leftover value.
          Remaining = 0;
          Fractional = 0d;
          IsDue = true;
          Raise(nameof(this.Remaining));
          Raise(nameof(this.ClockText));
          Raise(nameof(this.Fractional));
          Raise(nameof(this.IsDue));
          return;
        }
        Action complete = this.OnComplete;
        this.OnComplete = null;
        OnCancel = null;
        if (complete == null)
        {
          return;
        }
        complete();
      }
    }
  }
}
