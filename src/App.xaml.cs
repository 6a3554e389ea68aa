/*
 * Runs the app from a tray icon. The constructor starts the native side and two dispatcher timers,
 * and OnLaunched builds the tray and decides whether to show the main window. One timer takes
 * native events every 300 ms and opens an approval prompt for pairing requests. The other polls
 * status every 4 seconds to relabel the update menu item, auto-install a ready update and report
 * rejected events. Installing an update writes a marker file so the relaunched process can reopen
 * the window, then disposes the app and exits.
 */
using System;
using System.IO;
using System.Windows.Input;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Mighty.Native;

namespace Mighty;

/// <summary>
/// WinUI app lifecycle: tray icon, settings window, pairing requests and updates.
/// </summary>
public partial class App : Application, IDisposable
{
    private MainWindow _mainWindow;
    private TaskbarIcon _tray;
    private TrayWindow _trayPanel;
    private readonly DispatcherQueueTimer _rejectedWatch;
    private readonly DispatcherQueueTimer _eventWatch;
    private MenuFlyoutItem _updateItem;
    private static string _failedUpdateVersion;

    public App()
    {
        InitializeComponent();
        // The app lives in the tray with no window required, so closing windows must not end it;
        // only Current.Exit does.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        // Exceptions are marked handled so the tray process keeps running; each is appended to
        // crash.log, and a failure to write the log is ignored.
        UnhandledException += (_, e) =>
        {
            e.Handled = true;
            try
            {
                Directory.CreateDirectory(NativeMethods.DataDir());
                File.AppendAllText(Path.Combine(NativeMethods.DataDir(), "crash.log"), $"{DateTime.Now:O} {e.Exception}\n");
            }
            catch (Exception)
            {
            }
        };

        // The native side is started before the timers below, which poll it from their first tick.
        NativeMethods.MightyStart(NativeMethods.DataDir());
        NativeMethods.StartUpdates(WindowsUpdater.AppVersion);

        _rejectedWatch = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _rejectedWatch.Interval = TimeSpan.FromSeconds(4);
        _rejectedWatch.Tick += CheckRejectedEvents;
        _rejectedWatch.Start();

        _eventWatch = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // Each tick takes at most one event, so a backlog drains at one event per 300 ms.
        _eventWatch.Interval = TimeSpan.FromMilliseconds(300);
        _eventWatch.Tick += DrainEvents;
        _eventWatch.Start();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _tray = BuildTray();
        bool updated = Array.IndexOf(Environment.GetCommandLineArgs(), WindowsUpdater.RelaunchArgument) >= 0;
        bool reopen = TakeReopenWindow();
        // After an update relaunch the app normally stays in the tray; the window still opens if
        // it was open before the update or no device is paired yet.
        if (!updated || reopen || NeedsSetup())
        {
            OpenMainWindow();
        }
    }

    private static bool NeedsSetup()
    {
        var json = NativeMethods.MightyStatusJson();
        // A missing status counts the same as having no devices.
        return json == null || StatusJson.Parse(json).Devices.Count == 0;
    }

    private static string ReopenWindowPath => Path.Combine(NativeMethods.DataDir(), "reopen-window");

    /// <summary>
    /// The marker is written only when the main window exists and is visible, so the relaunched
    /// process restores it.
    /// </summary>
    private static void RememberOpenWindow()
    {
        var window = (Current as App)?._mainWindow;
        if (window == null || !window.AppWindow.IsVisible)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(NativeMethods.DataDir());
            File.WriteAllText(ReopenWindowPath, "");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reading the marker deletes it, so it reopens the window at most once; any IO failure counts
    /// as no marker.
    /// </summary>
    private static bool TakeReopenWindow()
    {
        try
        {
            if (!File.Exists(ReopenWindowPath))
            {
                return false;
            }
            File.Delete(ReopenWindowPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private TaskbarIcon BuildTray()
    {
        var tray = new TaskbarIcon
        {
            Icon = NativeMethods.LoadDefaultIcon(),
            ToolTipText = "Mighty",
            NoLeftClickDelay = true,
            LeftClickCommand = new ActionCommand(ToggleTrayPanel),
        };
        tray.ContextFlyout = BuildTrayMenu();
        tray.ForceCreate(true);
        return tray;
    }

    private MenuFlyout BuildTrayMenu()
    {
        var menu = new MenuFlyout();
        var pair = new MenuFlyoutItem
        {
            Text = "Emparejar",
            Command = new ActionCommand(() => (Current as App)?.OpenMainWindow(window => window.StartPairing())),
        };
        var settings = new MenuFlyoutItem
        {
            Text = "Ajustes",
            Command = new ActionCommand(() => (Current as App)?.OpenMainWindow()),
        };
        var exit = new MenuFlyoutItem
        {
            Text = "Salir",
            Command = new ActionCommand(() =>
            {
                (Current as App)?.Dispose();
                Current.Exit();
            }),
        };
        // Kept in a field so CheckRejectedEvents can relabel and enable it on each status poll.
        _updateItem = new MenuFlyoutItem
        {
            Text = "Buscar actualizaciones…",
            Command = new ActionCommand(RunUpdateCommand),
        };

        menu.Items.Add(pair);
        menu.Items.Add(settings);
        menu.Items.Add(_updateItem);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(exit);
        return menu;
    }

    private void ToggleTrayPanel()
    {
        if (_tray == null)
        {
            return;
        }
        _trayPanel ??= new TrayWindow();
        _trayPanel.Toggle(_tray.TrayIcon.Id);
    }

    internal MainWindow OpenMainWindow(Action<MainWindow> then = null)
    {
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow();
            // Clearing the field on close makes the next call build a fresh window.
            _mainWindow.Closed += (_, _) => _mainWindow = null;
        }
        _mainWindow.Activate();
        // The callback runs after activation, as the tray's Emparejar item does to call
        // StartPairing.
        then?.Invoke(_mainWindow);
        return _mainWindow;
    }

    private void DrainEvents(object sender, object args)
    {
        // While an approval prompt is up, no event is taken from the native queue.
        if (_mainWindow?.IsAskingApproval ?? false)
        {
            return;
        }
        var json = NativeMethods.NextEventJson();
        if (json == null)
        {
            return;
        }
        // Events that do not parse as a pairing request are taken off the queue and dropped.
        var request = PairingRequestEvent.Parse(json);
        if (request != null)
        {
            OpenMainWindow().AskApprovalAsync(request);
        }
    }

    internal static bool InstallingUpdate { get; private set; }

    internal static string UpdateInstallError { get; private set; }

    internal static void InstallUpdate(UpdateEntry update)
    {
        // Re-entry is ignored, and only an update in state ready with a downloaded file is
        // installed.
        if (InstallingUpdate || update.State != "ready" || update.File == null)
        {
            return;
        }
        InstallingUpdate = true;
        UpdateInstallError = null;
        try
        {
            RememberOpenWindow();
            WindowsUpdater.Start(update.File);
            // Stops the native side and removes the tray icon, as the tray menu's Salir does.
            (Current as App)?.Dispose();
            // Exit is queued rather than called so the current handler returns first.
            DispatcherQueue.GetForCurrentThread().TryEnqueue(Current.Exit);
        }
        catch (Exception ex)
        {
            // On failure the marker is removed, the flag reset, and the version recorded so
            // InstallUpdateIfIdle does not retry it automatically.
            TakeReopenWindow();
            InstallingUpdate = false;
            UpdateInstallError = ex.Message;
            _failedUpdateVersion = update.Version;
        }
    }

    internal static void ClearUpdateError()
    {
        UpdateInstallError = null;
        _failedUpdateVersion = null;
    }

    /// <summary>
    /// Returns the update menu label and whether it is enabled: state available with version 2.1
    /// gives (Actualizar a 2.1, true), a null update gives (Buscar actualizaciones…, false), and
    /// any other unlisted state is enabled unless it is idle.
    /// </summary>
    internal static (string, bool) UpdateCommand(UpdateEntry update)
    {
        var version = update?.Version ?? "";
        if (InstallingUpdate)
        {
            return ("Instalando Mighty " + version + "…", false);
        }
        switch (update?.State)
        {
            case "ready":
                return ("Actualizar a " + version + " y reiniciar", true);
            case "available" when version.Length > 0:
                return ("Actualizar a " + version, true);
            case "downloading":
                return ("Descargando Mighty " + version + "…", false);
            case "checking":
                return ("Buscando actualizaciones…", false);
        }
        return ("Buscar actualizaciones…", update != null && update.State != "idle");
    }

    internal static void RunUpdateCommand()
    {
        if (InstallingUpdate)
        {
            return;
        }
        var json = NativeMethods.MightyStatusJson();
        if (json == null)
        {
            return;
        }
        var update = StatusJson.Parse(json).Update;
        if (update == null)
        {
            return;
        }
        // Ready installs, available with a version downloads, and checking, downloading and idle
        // do nothing; any other state, including available without a version, clears the error and
        // starts a check.
        switch (update.State)
        {
            case "ready":
                InstallUpdate(update);
                return;
            case "available" when update.Version != null:
                ClearUpdateError();
                NativeMethods.DownloadUpdate();
                return;
            case "checking":
            case "downloading":
            case "idle":
                return;
        }
        ClearUpdateError();
        NativeMethods.CheckForUpdates();
    }

    private static void InstallUpdateIfIdle(UpdateEntry update)
    {
        // Automatic install needs InstallNow and a version other than the last failed one;
        // ClearUpdateError lifts that block.
        if (update == null || !update.InstallNow || update.Version == _failedUpdateVersion)
        {
            return;
        }
        InstallUpdate(update);
    }

    private void CheckRejectedEvents(object sender, object args)
    {
        var json = NativeMethods.MightyStatusJson();
        var update = json != null ? StatusJson.Parse(json).Update : null;
        if (_updateItem is { } item)
        {
            var (text, enabled) = UpdateCommand(update);
            item.Text = text;
            item.IsEnabled = enabled;
        }
        InstallUpdateIfIdle(update);

        // A positive count of rejected events is shown only if the main window is open.
        var rejected = NativeMethods.RejectedEvents();
        if (rejected > 0)
        {
            _mainWindow?.ShowElevatedWarning(rejected);
        }
    }

    public void Dispose()
    {
        // Shared by the Salir item and InstallUpdate; clearing the tray field keeps a second call
        // from disposing the icon again.
        NativeMethods.MightyStop();
        _tray?.Dispose();
        _tray = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The command is always executable, so CanExecuteChanged never needs raising and its accessors
    /// do nothing.
    /// </summary>
    private sealed class ActionCommand : ICommand
    {
        private readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _action();
    }
}
