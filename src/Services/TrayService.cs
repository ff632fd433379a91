/*
 * Owns the notification-area icon and its context menu, routing menu clicks and double-clicks to
 * callbacks supplied by the caller. The icon image comes from the running executable when
 * extraction works, else from the generic application icon; only an extracted icon is disposed
 * here. RefreshLanguage rebuilds the whole menu from localized strings and can be called again
 * after a language change.
 */
using System.Windows.Forms;

namespace GameMonitor.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly System.Drawing.Icon? _ownedIcon;
    private readonly Action _show;
    private readonly Action _exit;
    private readonly Func<Task> _start;
    private readonly Func<Task> _stop;
    private readonly Func<Task> _shot;

    public TrayService(Action show, Func<Task> start, Func<Task> stop, Func<Task> shot, Action exit)
    {
        _show = show; _start = start; _stop = stop; _shot = shot; _exit = exit;
        System.Drawing.Icon? icon = null;
        // Extraction failures are swallowed so the tray still appears with the fallback icon.
        try { if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)) icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { }
        _ownedIcon = icon;
        _icon = new NotifyIcon { Text = "Game Monitor", Icon = icon ?? System.Drawing.SystemIcons.Application, Visible = true };
        _icon.DoubleClick += (_, _) => _show();
        RefreshLanguage();
    }

    public void RefreshLanguage()
    {
        var old = _icon.ContextMenuStrip;
        var m = new ContextMenuStrip();
        m.Items.Add(Services.LocalizationService.T("Открыть Game Monitor"), null, (_, _) => _show());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(Services.LocalizationService.T("Запустить мониторинг"), null, async (_, _) => await _start());
        m.Items.Add(Services.LocalizationService.T("Остановить мониторинг"), null, async (_, _) => await _stop());
        m.Items.Add(Services.LocalizationService.T("Скриншот"), null, async (_, _) => await _shot());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(Services.LocalizationService.T("Выход"), null, (_, _) => _exit());
        _icon.ContextMenuStrip = m;
        // The previous menu is disposed only after the new one is attached.
        old?.Dispose();
    }

    /// <summary>
    /// Keeps at most the first 63 characters of the tooltip text.
    /// </summary>
    public void SetText(string t) => _icon.Text = t.Length > 63 ? t[..63] : t;
    public void Dispose() { _icon.Visible = false; _icon.ContextMenuStrip?.Dispose(); _icon.Dispose(); _ownedIcon?.Dispose(); }
}
