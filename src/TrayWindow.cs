using System.Runtime.InteropServices;

using Mighty.Native;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

using WinRT.Interop;

namespace Mighty;

/// <summary>The tray menu: a borderless window that closes when it loses focus. It appears next
/// to the tray icon, above the taskbar, and is kept between uses so reopening it is instant. It
/// is positioned by hand from the icon's bounds as the shell reports them.</summary>
internal sealed class TrayWindow : Window
{
    private readonly TrayPanel _panel = new();
    private readonly DispatcherQueueTimer _poll;
    private readonly nint _hwnd;
    private DateTime _hiddenAt;

    /// <summary>The tray icon's bounds, taken when the menu opens, which the menu is placed against.</summary>
    private Windows.Graphics.RectInt32 _anchor;

    public TrayWindow()
    {
        Content = _panel;
        SystemBackdrop = new DesktopAcrylicBackdrop();

        _hwnd = WindowNative.GetWindowHandle(this);

        // A tray menu in shape and behaviour: no title bar, not resizable, above everything and
        // not shown in the task switcher, with rounded corners.
        var presenter = OverlappedPresenter.Create();
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsAlwaysOnTop = true;
        presenter.SetBorderAndTitleBar(true, false);
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;

        ExtendsContentIntoTitleBar = true;

        // Asks the desktop window manager for rounded corners; attribute 33 is the corner
        // preference.
        var cornerPreference = 2; // DWMWCP_ROUND
        DwmSetWindowAttribute(_hwnd, 33, ref cornerPreference, sizeof(int));

        _panel.DismissRequested += Dismiss;
        // Content growing or shrinking while open, such as the update row appearing, moves the
        // window so it stays against the icon.
        _panel.SizeChanged += (_, _) => { if (AppWindow.IsVisible) Place(); };

        // Clicking anywhere else takes the keyboard away, which is the menu being dismissed.
        Activated += (_, args) => { if (args.WindowActivationState == WindowActivationState.Deactivated && AppWindow.IsVisible) Dismiss(); };

        _poll = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(1);
        _poll.Tick += (_, _) => Refresh();
    }

    /// <summary>Open the menu over the tray icon with the given id - or close it when it is open.</summary>
    public void Toggle(Guid trayIcon)
    {
        if (AppWindow.IsVisible)
        {
            Dismiss();
            return;
        }

        // A click on the icon while the menu is open first deactivates the menu, which hides it;
        // that same click must not open it again straight away.
        if (DateTime.UtcNow - _hiddenAt < TimeSpan.FromMilliseconds(400))
            return;

        _anchor = IconRect(trayIcon);
        // Refreshed before placing so the window is measured with the current rows, not the last
        // snapshot.
        Refresh();
        Place();

        AppWindow.Show(true);
        Activate();

        // Bring the window to the front so that it takes the keyboard.
        SetForegroundWindow(_hwnd);
        // Focus goes to the panel so its KeyDown handler receives Escape.
        _panel.Focus(FocusState.Programmatic);

        _poll.Start();
    }

    /// <summary>Hide the menu, remembering when, and stop refreshing it.</summary>
    public void Dismiss()
    {
        // The poll stops while hidden, so no status is fetched for a menu nobody sees.
        _poll.Stop();
        _hiddenAt = DateTime.UtcNow;

        AppWindow.Hide();
    }

    private void Refresh()
    {
        if (NativeMethods.MightyStatusJson() is { } json)
            _panel.Update(StatusJson.Parse(json));
    }

    /// <summary>Put the menu beside the screen edge nearest the icon, centred on the icon along
    /// that edge and kept within the monitor's work area.</summary>
    private void Place()
    {
        // The monitor nearest the icon is used even if the icon rect lies off every screen.
        var rect = new RECT(_anchor);
        var monitor = MonitorFromRect(ref rect, 0x00000002); // MONITOR_DEFAULTTONEAREST

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };

        if (!GetMonitorInfo(monitor, ref info))
            return;

        // GetDpiForMonitor returns 0 on success; otherwise the panel is treated as 96 DPI. At 144
        // DPI the scale is 1.5 and a 360-wide panel becomes 540 physical pixels.
        var scale = GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;

        // Measured at the fixed width with unbounded height to get the height the content wants.
        _panel.Measure(new(_panel.Width > 0 ? _panel.Width : 360, double.PositiveInfinity));

        var width = (int)Math.Ceiling(_panel.DesiredSize.Width * scale);
        var height = (int)Math.Ceiling(_panel.DesiredSize.Height * scale);

        // The window's frame adds to its client area, so the size asked for includes it.
        var borderX = (AppWindow.Size.Width - AppWindow.ClientSize.Width) / 2;
        var borderY = AppWindow.Size.Height - AppWindow.ClientSize.Height;

        AppWindow.Resize(new(width + 2 * borderX, height + borderY));

        var desktop = info.rcMonitor;
        var work = info.rcWork;
        var margin = (int)Math.Round(12 * scale);

        int x, y;

        // Distance from the icon's centre to each edge of its monitor; the closest edge is where
        // the taskbar is, and so where the menu belongs.
        var bottomGap = desktop.Bottom - _anchor.Y - _anchor.Height / 2;
        var topGap = _anchor.Y + _anchor.Height / 2 - desktop.Top;
        var leftGap = _anchor.X + _anchor.Width / 2 - desktop.Left;
        var rightGap = desktop.Right - _anchor.X - _anchor.Width / 2;
        var minGap = Math.Min(Math.Min(bottomGap, topGap), Math.Min(leftGap, rightGap));

        // Nearest edge left or right means a vertical taskbar: the menu sits beside the icon and
        // is centred on it vertically.
        if (minGap == leftGap || minGap == rightGap)
        {
            x = minGap == leftGap
                ? Math.Max(work.Left, _anchor.X + _anchor.Width) + margin
                : Math.Min(work.Right, _anchor.X) - margin - width;
            // The Math.Max upper bound keeps the clamp range valid when the menu is taller than
            // the work area; it then pins to the top margin.
            y = Math.Clamp(_anchor.Y + _anchor.Height / 2 - height / 2,
                work.Top + margin, Math.Max(work.Top + margin, work.Bottom - margin - height));
        }
        else
        {
            x = Math.Clamp(_anchor.X + _anchor.Width / 2 - width / 2,
                work.Left + margin, Math.Max(work.Left + margin, work.Right - margin - width));
            // The taskbar is at the bottom here, so the menu ends a margin above the icon or the
            // work area, whichever is higher.
            y = minGap == bottomGap
                ? Math.Min(work.Bottom, _anchor.Y) - margin - height
                : Math.Max(work.Top, _anchor.Y + _anchor.Height) + margin;
        }

        // Shifted left by the frame so the client area, not the frame, lands at x.
        AppWindow.Move(new(x - borderX, y));
    }

    /// <summary>The icon's bounds as the shell reports them (<c>Shell_NotifyIconGetRect</c>), or
    /// the pointer's position when the shell has none.</summary>
    private static Windows.Graphics.RectInt32 IconRect(Guid trayIcon)
    {
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            guidItem = trayIcon
        };

        // Returns 0 on success; an empty rect is treated like a failure and the pointer is used.
        if (Shell_NotifyIconGetRect(ref identifier, out var bounds) == 0 && bounds.Right > bounds.Left)
        {
            return new(bounds.Left, bounds.Top,
                bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
        }

        // The pointer is where the click on the icon happened.
        GetCursorPos(out var point);

        // A 1×1 rect at the pointer still gives Place a centre to work from.
        return new(point.X, point.Y, 1, 1);
    }

    /// <summary>A physical-pixel rect in the form the shell hands one over.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;

        public RECT(Windows.Graphics.RectInt32 rect)
        {
            Left = rect.X;
            Top = rect.Y;
            Right = rect.X + rect.Width;
            Bottom = rect.Y + rect.Height;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NOTIFYICONIDENTIFIER
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(
        ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref RECT rect, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }
}
