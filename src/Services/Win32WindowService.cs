/*
 * Finds, re-finds and picks top-level windows of other processes through Win32 calls.
 * EnumerateWindows lists visible, titled windows whose client areas are at least 20 by 20.
 * FindWindow uses that list to re-locate a saved character's window when the stored handle no
 * longer matches. Picking waits for one global left click through a temporary low-level mouse
 * hook. TryCandidate then resolves the clicked point to a root window, filtering out shell,
 * desktop and this process's own windows.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using GameMonitor.Models;
using static GameMonitor.Services.NativeMethods;

namespace GameMonitor.Services;

public sealed class Win32WindowService
{
    public IReadOnlyList<WindowInfo> EnumerateWindows()
    {
        var list = new List<WindowInfo>();
        // Exceptions inside the callback are swallowed per window, and it always returns true, so
        // one bad window never stops the enumeration.
        EnumWindows((h, _) => { try { if (!IsWindowVisible(h)) return true; var len = GetWindowTextLength(h); if (len <= 0) return true; var sb = new System.Text.StringBuilder(len + 1); GetWindowText(h, sb, sb.Capacity); var title = sb.ToString().Trim(); if (title.Length == 0) return true; var rect = GetClientRect(h); if (rect is null || rect.Value.Width < 20 || rect.Value.Height < 20) return true; var cls = new System.Text.StringBuilder(256); GetClassName(h, cls, cls.Capacity); GetWindowThreadProcessId(h, out var pid); list.Add(new WindowInfo(h, title, (int)pid, cls.ToString(), rect.Value)); } catch { } return true; }, 0);
        return [.. list.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Converts the client area's top-left and bottom-right corners to screen coordinates; returns
    /// null if the handle is gone or either conversion fails.
    /// </summary>
    public RectI? GetClientRect(nint h) { if (!IsWindow(h) || !NativeMethods.GetClientRect(h, out var r)) return null; POINT tl = new() { X = r.Left, Y = r.Top }, br = new() { X = r.Right, Y = r.Bottom }; return ClientToScreen(h, ref tl) && ClientToScreen(h, ref br) ? new RectI(tl.X, tl.Y, br.X, br.Y) : null; }
    /// <summary>
    /// A window counts as the captured one only while it is visible, not minimized, owned by the
    /// same process id and has an unchanged client rectangle, so a move or resize makes this false.
    /// </summary>
    internal bool MatchesCaptureWindow(WindowInfo window) =>
        IsWindowVisible(window.Hwnd) && !IsIconic(window.Hwnd) && GetWindowThreadProcessId(window.Hwnd, out var pid) != 0 && (int)pid == window.Pid && GetClientRect(window.Hwnd) == window.ClientRect;

    public WindowInfo? FindWindow(GameCharacter b)
    {
        // Fast path: the saved handle is reused only if it is alive and visible, and agrees with
        // each stored pid, title and class that is set.
        var hwnd = (nint)b.Hwnd;
        if (hwnd != 0 && IsWindow(hwnd) && IsWindowVisible(hwnd) && GetClientRect(hwnd) is { } exactRect
            && Create(hwnd, exactRect) is { } exact && (b.Pid <= 0 || exact.Pid == b.Pid)
            && (string.IsNullOrWhiteSpace(b.Title) || string.Equals(exact.Title, b.Title, StringComparison.Ordinal))
            && (string.IsNullOrWhiteSpace(b.ClassName) || string.Equals(exact.ClassName, b.ClassName, StringComparison.Ordinal)))
            return exact;
        var all = EnumerateWindows();
        // Each fallback picks the candidate whose client top-left lies nearest the last saved
        // position; with no saved rectangle every distance is 0, and the first window in title
        // order wins.
        var last = RectI.FromArray(b.LastClientRect);
        var found = all.Where(w => w.Title == b.Title && (string.IsNullOrWhiteSpace(b.ClassName) || w.ClassName == b.ClassName))
            .OrderBy(w => Dist(w.ClientRect, last)).FirstOrDefault();
        if (found != null) return found;
        found = all.Where(w => w.Title == b.Title).OrderBy(w => Dist(w.ClientRect, last)).FirstOrDefault();
        if (found != null) return found;
        // Last resort: either title contains the other, ignoring case, and the class must still
        // match when one is stored.
        if (!string.IsNullOrWhiteSpace(b.Title))
            return all.Where(w => (w.Title.Contains(b.Title, StringComparison.OrdinalIgnoreCase) || b.Title.Contains(w.Title, StringComparison.OrdinalIgnoreCase)) && (string.IsNullOrWhiteSpace(b.ClassName) || w.ClassName == b.ClassName)).OrderBy(w => Dist(w.ClientRect, last)).FirstOrDefault();
        return null;
    }

    public WindowInfo? GetWindowAtScreenPoint(int x, int y)
    {
        var point = new POINT { X = x, Y = y };
        // WindowFromPoint may hit a filtered window, so a scan of top-level windows under the
        // point backs it up.
        var direct = TryCandidate(WindowFromPoint(point));
        return direct ?? FindTopLevelWindowAtPoint(point);
    }

    public async Task<WindowInfo?> PickWindowByNextClickAsync(CancellationToken ct = default)
    {
        var point = await WaitForSingleLeftClickAsync(ct);
        // If the click point yields nothing, the window in the foreground after the click is
        // tried.
        return TryCandidate(WindowFromPoint(point)) ?? FindTopLevelWindowAtPoint(point) ?? TryCandidate(GetForegroundWindow());
    }

    private async Task<POINT> WaitForSingleLeftClickAsync(CancellationToken ct)
    {
        // Continuations run asynchronously, so the awaiting code does not execute inside the hook
        // callback.
        var tcs = new TaskCompletionSource<POINT>(TaskCreationOptions.RunContinuationsAsynchronously);
        nint hook = 0;
        // Set once, by either the click or cancellation, so only one of them completes the task.
        var completed = 0;

        LowLevelMouseProc proc = (nCode, wParam, lParam) =>
        {
            // Only the first left-button-down event is taken; every other event passes straight
            // through.
            if (nCode >= 0 && (int)wParam == WM_LBUTTONDOWN && Interlocked.CompareExchange(ref completed, 1, 0) == 0)
            {
                try
                {
                    var mouseInfo = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);

                    if (hook != 0)
                    {
                        UnhookWindowsHookEx(hook);
                        hook = 0;
                    }

                    tcs.TrySetResult(mouseInfo.pt);
                }
                catch (Exception ex)
                {
                    if (hook != 0)
                    {
                        UnhookWindowsHookEx(hook);
                        hook = 0;
                    }

                    tcs.TrySetException(ex);
                }
            }

            // The event is passed on to the next hook rather than swallowed.
            return CallNextHookEx(hook, nCode, wParam, lParam);
        };

        var module = GetModuleHandle(null);
        // Thread id 0 makes this a global hook; a low-level hook calls back on the installing
        // thread, which needs a message loop for the callback to fire.
        hook = SetWindowsHookEx(WH_MOUSE_LL, proc, module, 0);

        if (hook == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось установить одноразовый mouse hook.");

        // Cancellation unhooks and cancels the task only if no click arrived first.
        using var register = ct.Register(() =>
        {
            if (Interlocked.CompareExchange(ref completed, 1, 0) == 0)
            {
                if (hook != 0)
                {
                    UnhookWindowsHookEx(hook);
                    hook = 0;
                }

                tcs.TrySetCanceled(ct);
            }
        });

        try
        {
            return await tcs.Task;
        }
        finally
        {
            if (hook != 0)
            {
                UnhookWindowsHookEx(hook);
                hook = 0;
            }
            // Keeps the delegate reachable until here, so the native hook never calls into a
            // collected delegate.
            GC.KeepAlive(proc);
        }
    }

    private WindowInfo? FindTopLevelWindowAtPoint(POINT point)
    {
        WindowInfo? found = null;
        var ownPid = (uint)Environment.ProcessId;

        EnumWindows((h, _) =>
        {
            // Once a match is stored, returning false stops the enumeration.
            if (found is not null) return false;

            try
            {
                if (!IsWindow(h) || !IsWindowVisible(h)) return true;

                GetWindowThreadProcessId(h, out var pid);
                if (pid == ownPid) return true;

                if (!GetWindowRect(h, out var rect)) return true;

                // Window bounds are half-open: a point on the right or bottom edge counts as
                // outside.
                if (point.X < rect.Left || point.X >= rect.Right ||
                    point.Y < rect.Top || point.Y >= rect.Bottom)
                    return true;

                var candidate = TryCandidate(h);
                if (candidate is null) return true;

                found = candidate;
                return false;
            }
            catch
            {
                return true;
            }
        }, 0);

        return found;
    }

    private WindowInfo? TryCandidate(nint h)
    {
        if (h == 0) return null;
        // Climbs to the root window (GA_ROOT), so a click on a child control resolves to its
        // top-level window.
        h = GetAncestor(h, 2);
        if (h == 0 || !IsWindow(h) || !IsWindowVisible(h)) return null;
        GetWindowThreadProcessId(h, out var pid);
        if ((int)pid == Environment.ProcessId) return null;
        var classSb = new System.Text.StringBuilder(256);
        GetClassName(h, classSb, classSb.Capacity);
        var cls = classSb.ToString();
        if (cls.Equals("Shell_TrayWnd", StringComparison.OrdinalIgnoreCase)
            || cls.Equals("Shell_SecondaryTrayWnd", StringComparison.OrdinalIgnoreCase)
            || cls.Equals("Progman", StringComparison.OrdinalIgnoreCase)
            || cls.Equals("WorkerW", StringComparison.OrdinalIgnoreCase)) return null;
        var processName = "";
        // If the process cannot be opened, the name stays empty and the process-name filter lets
        // the window through.
        try { using var p = Process.GetProcessById((int)pid); processName = p.ProcessName; } catch { }
        var forbiddenProcess = new[] { "TextInputHost", "SearchHost", "StartMenuExperienceHost", "ShellExperienceHost", "LockApp", "ApplicationFrameHost" };
        if (forbiddenProcess.Any(x => processName.Equals(x, StringComparison.OrdinalIgnoreCase))) return null;
        var len = GetWindowTextLength(h);
        if (len <= 0) return null;
        var titleSb = new System.Text.StringBuilder(len + 1);
        GetWindowText(h, titleSb, titleSb.Capacity);
        var title = titleSb.ToString().Trim();
        if (string.IsNullOrWhiteSpace(title)) return null;
        // Shell popups are also filtered by exact title, in Russian and English.
        var forbiddenTitle = new[] { "Интерфейс ввода Windows", "Windows Input Experience", "Поиск", "Search" };
        if (forbiddenTitle.Any(x => title.Equals(x, StringComparison.OrdinalIgnoreCase))) return null;
        var rect = GetClientRect(h);
        if (rect is null || rect.Value.Width < 20 || rect.Value.Height < 20) return null;
        return new WindowInfo(h, title, (int)pid, cls, rect.Value);
    }

    public bool IsWorkstationLocked()
    {
        // Any failure to open the input desktop with switch access is counted as a locked
        // workstation.
        const uint switchDesktop = 0x0100;
        var desktop = OpenInputDesktop(0, false, switchDesktop);

        if (desktop == 0)
            return true;

        CloseDesktop(desktop);
        return false;
    }

    private WindowInfo? Create(nint h, RectI r)
    {
        if (!IsWindow(h)) return null;
        // Unlike TryCandidate, no visibility, size or shell filtering is done here; the caller
        // supplies the rectangle.
        var t = new System.Text.StringBuilder(Math.Max(1, GetWindowTextLength(h)) + 1); GetWindowText(h, t, t.Capacity);
        var c = new System.Text.StringBuilder(256); GetClassName(h, c, c.Capacity); GetWindowThreadProcessId(h, out var pid);
        return new WindowInfo(h, t.ToString(), (int)pid, c.ToString(), r);
    }
    /// <summary>
    /// Returns the squared distance between top-left corners, computed in long so that squaring
    /// large offsets cannot overflow int; for example, offsets of 3 and 4 give 25.
    /// </summary>
    private static long Dist(RectI r, RectI? p) { if (p is null) return 0; var dx = r.Left - p.Value.Left; var dy = r.Top - p.Value.Top; return (long)dx * dx + (long)dy * dy; }
}
