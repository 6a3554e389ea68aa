// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon (the package is not served here). It holds only the
// members that App.xaml.cs uses and hands the Win32 work on to H.NotifyIcon.Core from the served
// package H.NotifyIcon: the icon, its tooltip and its mouse events come from TrayIcon, the right-click
// menu is a PopupMenu built from the WinUI MenuFlyout each time it opens.
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace H.NotifyIcon;

public sealed class TaskbarIcon : IDisposable
{
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private int _clicks;

    public TaskbarIcon()
    {
        TrayIcon.MessageWindow.MouseEventReceived += OnMouseEvent;
    }

    /// <summary>The Win32 icon itself; its Id is the guid the shell knows the icon by.</summary>
    public TrayIcon TrayIcon { get; } = new();

    public System.Drawing.Icon? Icon
    {
        get;
        set { field = value; TrayIcon.UpdateIcon(value?.Handle ?? 0); }
    }

    public string ToolTipText
    {
        get => TrayIcon.ToolTip;
        set => TrayIcon.UpdateToolTip(value);
    }

    /// <summary>Runs LeftClickCommand at once instead of waiting out the double-click time.</summary>
    public bool NoLeftClickDelay { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    /// <summary>Shown as a native popup menu on a right click, with the items as they are then.</summary>
    public MenuFlyout? ContextFlyout { get; set; }

    /// <summary>Creates the icon now, without a window to host it.</summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        TrayIcon.Create();
        if (enablesEfficiencyMode) EfficiencyModeUtilities.SetEfficiencyMode(true);
    }

    private async void OnMouseEvent(object? sender, MessageWindow.MouseEventReceivedEventArgs args)
    {
        switch (args.MouseEvent)
        {
            case MouseEvent.IconLeftMouseUp:
                var click = ++_clicks;
                if (!NoLeftClickDelay) await Task.Delay(CursorUtilities.GetDoubleClickTime());
                // A double click within the delay drops the single click.
                if (click == _clicks) _dispatcher.TryEnqueue(() => LeftClickCommand?.Execute(null));
                break;
            case MouseEvent.IconLeftDoubleClick:
                _clicks++;
                break;
            case MouseEvent.IconRightMouseUp:
                _dispatcher.TryEnqueue(() => ShowMenu(args.Point));
                break;
        }
    }

    private void ShowMenu(System.Drawing.Point at)
    {
        if (ContextFlyout is null) return;
        var menu = new PopupMenu();
        foreach (var item in ContextFlyout.Items)
        {
            if (item is MenuFlyoutSeparator) menu.Items.Add(new PopupMenuSeparator());
            else if (item is MenuFlyoutItem entry)
            {
                var command = entry.Command;
                var parameter = entry.CommandParameter;
                menu.Items.Add(new PopupMenuItem(entry.Text, (_, _) =>
                    _dispatcher.TryEnqueue(() => command?.Execute(parameter))) { Enabled = entry.IsEnabled });
            }
        }
        // The owner must be in the foreground for the menu to close when the user clicks elsewhere.
        WindowUtilities.SetForegroundWindow(TrayIcon.WindowHandle);
        menu.Show(TrayIcon.WindowHandle, at.X, at.Y);
    }

    /// <summary>Removes the icon from the tray.</summary>
    public void Dispose() => TrayIcon.Dispose();
}
