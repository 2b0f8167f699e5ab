using System.Windows;
using Valdemex.Services;
using Forms = System.Windows.Forms;

namespace Valdemex.Views;

/// <summary>The icon in Windows' notification area: a click opens the dropdown near the cursor,
/// its menu reaches Settings and Quit.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private DropdownWindow? _dropdown;
    private DateTime _dropdownClosedAt;

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("Settings"), null, (_, _) => OpenSettings(null));
        menu.Items.Add(Loc.T("Quit Valdemex"), null, (_, _) => Application.Current.Shutdown());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Valdemex",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) OpenDropdown(); };
    }

    /// <summary>One dropdown at a time; it closes itself when it loses focus, which a click on
    /// the icon does just before the click arrives, so that click leaves it closed.</summary>
    private void OpenDropdown()
    {
        if (_dropdown is not null || DateTime.Now - _dropdownClosedAt < TimeSpan.FromMilliseconds(400)) return;
        var cursor = Forms.Cursor.Position;
        _dropdown = new DropdownWindow();
        _dropdown.Closed += (_, _) => { _dropdown = null; _dropdownClosedAt = DateTime.Now; };
        _dropdown.ShowNear(cursor.X, cursor.Y);
    }

    public void OpenSettings(string? tab) => SettingsWindow.ShowSingleton(App.Settings, App.Scheduler, tab);

    public void OpenSleepModeSettings() => OpenSettings("Sleep mode");

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
