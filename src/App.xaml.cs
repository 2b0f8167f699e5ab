using System.Threading;
using System.Windows;
using Valdemex.Services;
using Valdemex.Views;

namespace Valdemex;

/// <summary>
/// The tray app's start: one instance at a time, settings and language loaded, the look applied,
/// then the tray icon.
/// </summary>
public partial class App : Application
{
    public static SettingsStore Settings { get; private set; } = null!;
    public static MeetingScheduler Scheduler { get; private set; } = null!;
    public static TrayIcon Tray { get; private set; } = null!;

    private Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A copy started by the language menu (--relaunched) waits for the old process to let the
        // mutex go; any other second copy leaves at once.
        _single = new Mutex(false, @"Local\Valdemex.SingleInstance");
        bool owned;
        try { owned = _single.WaitOne(e.Args.Contains("--relaunched") ? TimeSpan.FromSeconds(15) : TimeSpan.Zero); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) { _single = null; Shutdown(); return; }

        Settings = SettingsStore.Load();
        Loc.Initialize(Settings.Language);
        Loc.Install();
        // The licence saved at the last check-in, then a fresh check-in when signed in.
        LicenseService.Shared = new LicenseService();
        if (LicenseService.Shared.IsSignedIn) _ = LicenseService.Shared.RefreshAsync();
        Scheduler = new MeetingScheduler(Settings);
        UpdateService.Shared = new UpdateService(() => Settings.DismissedUpdateVersion, v => Settings.DismissedUpdateVersion = v);
        UpdateService.Shared.Start();
        Tray = new TrayIcon();
        // Settings, when open, is rebuilt in the new look.
        Settings.AppearanceModeChanged += (_, _) => SettingsWindow.RebuildForAppearanceChange(Settings, Scheduler);
        // A first run opens Settings on the Calendar tab.
        if (!Settings.HasCompletedOnboarding) Tray.OpenSettings("Calendar");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Tray?.Dispose();
        Settings?.Flush();
        _single?.ReleaseMutex();
        base.OnExit(e);
    }
}
