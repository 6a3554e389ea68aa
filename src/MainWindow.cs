/*
 * Runs the app's main settings window. A one-second dispatcher timer pulls a status snapshot from
 * the native side, or takes it from a Fixture. PollStatus then pushes that snapshot into the
 * navigation pane and into the status, device, pairing, voice, update and remote pages, or into
 * the setup view when no device exists. User actions call NativeMethods and then poll again at
 * once, so the window shows the result without waiting for the next tick. While code writes into
 * switches and text boxes it sets the _updating flag, and the change handlers skip events raised
 * by those writes. With a Fixture the timer never starts, and handlers that would reach the native
 * side return early through Live.
 */
using System.Runtime.InteropServices;
using QRCoder;
using H.NotifyIcon;
using Mighty.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace Mighty;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the window's DPI; FitWindow divides it by 96 to get the factor between DIPs and the
    /// physical pixels that AppWindow sizes expect.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Ticks every second on the UI thread; it is started only for a live window and stopped when
    /// the window closes.
    /// </summary>
    private readonly DispatcherQueueTimer _poll;
    /// <summary>
    /// Maps a device id to its nav item, so UpdatePane can reuse, reorder and remove items across
    /// polls instead of rebuilding the menu.
    /// </summary>
    private readonly Dictionary<string, NavigationViewItem> _deviceItems = new();
    /// <summary>
    /// When set, supplies a fixed status and start options in place of the native side; its
    /// presence alone makes Live false.
    /// </summary>
    private readonly Fixture? _fixture;
    /// <summary>
    /// Last snapshot applied by PollStatus; button handlers and OpenPairing read it instead of
    /// querying the native side again.
    /// </summary>
    private StatusJson? _status;
    /// <summary>
    /// Serialized id, name and viewing flag of every connected device from the last ShowStatus;
    /// ConnectedList is rebuilt only when this text changes.
    /// </summary>
    private string _connectedKey = "";
    /// <summary>
    /// True while code sets control values, so the toggled and changed handlers ignore the events
    /// those writes raise and do not send them back to the native side.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// URL last drawn on the setup QR code; ShowSetup skips redrawing while the URL stays the same.
    /// </summary>
    private string? _setupUrl;
    /// <summary>
    /// Set by the sign-in button; the first poll that reports needs_login with an https auth URL
    /// opens that URL once and clears the flag.
    /// </summary>
    private bool _tailscaleOpenPending;
    /// <summary>
    /// URL last drawn on the pairing page QR code; ShowPairing skips redrawing while it stays the
    /// same.
    /// </summary>
    private string? _pairUrl;

    /// <summary>
    /// Nav tag of the status page, and the page PollStatus selects when nothing is selected.
    /// </summary>
    private const string DefaultPage = "status";
    /// <summary>
    /// NavigationView width in DIPs at which the pane switches between LeftMinimal and Left.
    /// </summary>
    private const double FullPaneWidth = 720;
    /// <summary>
    /// Total shown in the setup step text: step 1 is the extras screen, step 2 the pairing QR code.
    /// </summary>
    private const int SetupSteps = 2;

    internal sealed record Fixture(
        StatusJson Status,
        bool SetupExtras = false,
        bool AutoStart = false,
        string? Page = null);

    public MainWindow() : this(null) { }

    /// <summary>
    /// Order matters here. Title bar and size are set first. AutoStart is set under _updating so
    /// OnAutoStartToggled does not write the value back. The first PollStatus runs before Select,
    /// so device nav items already exist when a fixture page names a device id.
    /// </summary>
    internal MainWindow(Fixture? fixture)
    {
        _fixture = fixture;
        InitializeComponent();
        Title = "Mighty";
        var icon = Path.Combine(AppContext.BaseDirectory, "icon.ico");
        // The icon is applied only if icon.ico ships next to the executable; otherwise the default
        // icons stay.
        if (File.Exists(icon))
        {
            AppWindow.SetIcon(icon);
            TitleIcon.ImageSource = new BitmapImage(new Uri(icon));
            StatusItemIcon.Source = new BitmapImage(new Uri(icon));
            StatusPageIcon.Source = new BitmapImage(new Uri(icon));
        }
        // Content draws into the title bar area, and AppTitleBar becomes the draggable caption.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        FitWindow();

        _updating = true;
        AutoStart.IsOn = fixture?.AutoStart ?? NativeMethods.AutoStartEnabled();
        _updating = false;
        // First poll runs synchronously, so the window is filled before the timer's first tick.
        PollStatus();
        if (fixture?.Page is { } page) Select(page);

        _poll = CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(1);
        _poll.Tick += (_, _) => PollStatus();
        // A fixture window keeps its single snapshot, so no timer runs.
        if (fixture is null) _poll.Start();
        // Stops polling on close, so ticks do not update a closed window.
        Closed += (_, _) => _poll.Stop();
    }

    private void FitWindow()
    {
        // At 144 DPI the scale is 1.5, so the 860 by 620 DIP size becomes 1290 by 930 pixels.
        var scale = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        int Px(double dips) => (int)Math.Round(dips * scale);
        // Limits apply only to an overlapped presenter: maximize is off, and the size stays
        // between 560x480 and 1100x900 DIPs.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.PreferredMinimumWidth = Px(560);
            presenter.PreferredMinimumHeight = Px(480);
            presenter.PreferredMaximumWidth = Px(1100);
            presenter.PreferredMaximumHeight = Px(900);
        }
        AppWindow.Resize(new SizeInt32(Px(860), Px(620)));
    }

    /// <summary>
    /// False when a fixture is in use; every handler that calls NativeMethods checks it first.
    /// </summary>
    private bool Live => _fixture is null;
    /// <summary>
    /// The timer belongs to the calling thread's dispatcher queue, so ticks run on the UI thread
    /// that built the window.
    /// </summary>
    private DispatcherQueueTimer CreateTimer() => DispatcherQueue.GetForCurrentThread().CreateTimer();

    /// <summary>
    /// Replaces any earlier message with the given count of rejected events and reopens the bar.
    /// </summary>
    internal void ShowElevatedWarning(ulong rejected)
    {
        ElevatedWarning.Message =
            $"Se han descartado {rejected} eventos: una ventana elevada no los acepta.";
        ElevatedWarning.IsOpen = true;
    }

    /// <summary>
    /// Takes the status from the fixture, or from the native JSON, and applies every section with
    /// _updating set. It then picks between the setup view and navigation. previousDevices is -1 on
    /// the first poll, so auto-selecting a new device needs two polls. Example: the count goes from
    /// 1 to 2 while the pair page is selected, and the last device in the list becomes selected.
    /// </summary>
    private void PollStatus()
    {
        var status = _fixture?.Status;
        if (status is null)
        {
            var json = NativeMethods.MightyStatusJson();
            // No status available yet, so the previous display is left untouched.
            if (json is null) return;
            status = StatusJson.Parse(json);
        }
        // -1 stands for no earlier snapshot and blocks the new-device check below.
        var previousDevices = _status?.Devices.Count ?? -1;
        _status = status;

        _updating = true;
        // The finally clears _updating even if a section throws, so later user toggles are not
        // silently ignored.
        try
        {
            UpdatePane(status);
            ShowStatus(status);
            // The host name box is overwritten only when it has no focus, so a poll does not
            // replace text the user is typing.
            if (HostName.FocusState == FocusState.Unfocused && HostName.Text != status.HostName)
                HostName.Text = status.HostName;
            if (status.Voice is { } voice)
            {
                VoiceSwitch.IsOn = voice.Enabled;
                VoiceText.Text = voice.Summary;
                VoiceProgress.Value = voice.Progress;
                // The progress bar shows only while voice is enabled and its state is downloading.
                VoiceProgress.Visibility = voice.Enabled && voice.State == "downloading"
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            ShowUpdate(status.Update);
            ShowTailscale(status.Tailscale);
        }
        finally { _updating = false; }

        var hasDevices = status.Devices.Count > 0;
        Nav.Visibility = hasDevices ? Visibility.Visible : Visibility.Collapsed;
        SetupView.Visibility = hasDevices ? Visibility.Collapsed : Visibility.Visible;
        // With no devices the setup view replaces navigation, and page selection is skipped.
        if (!hasDevices) { ShowSetup(status); return; }
        // A device added while the pair page is open is treated as the one just paired and gets
        // selected.
        if (previousDevices >= 0 && status.Devices.Count > previousDevices
            && ReferenceEquals(Nav.SelectedItem, PairItem))
            Select(status.Devices[^1].Id);
        // Restores a selection, for example after UpdatePane removed the selected device.
        if (Nav.SelectedItem is null) Select(DefaultPage);
        ShowSelectedPage();
    }

    /// <summary>
    /// Pause takes priority over connection in the pane text and dot. The device items are then
    /// kept in step with status.Devices: missing ids are removed, new ones created, and name,
    /// viewing line and icon style updated only when they differ. Each item is moved to sit
    /// directly after DevicesHeader in the list's order.
    /// </summary>
    private void UpdatePane(StatusJson status)
    {
        var anyConnected = status.Connected.Count > 0;
        PaneStatus.Text = status.Paused ? "En pausa" : anyConnected ? "Conectado" : "Desconectado";
        DotPaused.Visibility = status.Paused ? Visibility.Visible : Visibility.Collapsed;
        DotConnected.Visibility = !status.Paused && anyConnected
            ? Visibility.Visible : Visibility.Collapsed;
        DotIdle.Visibility = !status.Paused && !anyConnected ? Visibility.Visible : Visibility.Collapsed;

        var ids = status.Devices.Select(device => device.Id).ToHashSet();
        // ToList takes a snapshot of the keys, so removing entries from the dictionary does not
        // break the enumeration.
        foreach (var id in _deviceItems.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            var item = _deviceItems[id];
            // Clearing the selection first keeps a removed item from staying selected; PollStatus
            // then falls back to DefaultPage.
            if (ReferenceEquals(Nav.SelectedItem, item)) Nav.SelectedItem = null;
            Nav.MenuItems.Remove(item);
            _deviceItems.Remove(id);
        }

        for (var position = 0; position < status.Devices.Count; position++)
        {
            var device = status.Devices[position];
            var connected = status.Connected.Any(other => other.Id == device.Id);
            if (!_deviceItems.TryGetValue(device.Id, out var item))
            {
                var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // Child 0 is the name and child 1 the viewing line; the casts and indexes below
                // rely on this order.
                panel.Children.Add(new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis });
                panel.Children.Add(TrayPanel.ViewingLine(new TextBlock
                {
                    Text = "Viendo la pantalla",
                    Style = (Style)Application.Current.Resources["AccentCaption"],
                }));
                item = new NavigationViewItem { Tag = device.Id, Icon = new FontIcon { Glyph = "\uE8EA" },
                    Content = panel };
                _deviceItems[device.Id] = item;
            }
            var content = (StackPanel)item.Content!;
            var name = (TextBlock)content.Children[0];
            // Writing only on change avoids resetting the text and tooltip every second.
            if (name.Text != device.Name)
            {
                name.Text = device.Name;
                ToolTipService.SetToolTip(item, device.Name);
            }
            var viewing = status.IsViewing(device.Id) ? Visibility.Visible : Visibility.Collapsed;
            if (content.Children[1].Visibility != viewing) content.Children[1].Visibility = viewing;
            var style = (Style)Application.Current.Resources[connected ? "AccentGlyph" : "PlainGlyph"];
            if (item.Icon is FontIcon icon && icon.Style != style) icon.Style = style;
            // Example: with DevicesHeader at index 3, the device at position 2 belongs at index 6.
            var target = Nav.MenuItems.IndexOf(DevicesHeader) + 1 + position;
            if (Nav.MenuItems.IndexOf(item) != target)
            {
                // Removing the selected item from MenuItems drops the selection, so it is restored
                // after reinsertion.
                var keepSelected = ReferenceEquals(Nav.SelectedItem, item);
                var from = Nav.MenuItems.IndexOf(item);
                if (from >= 0) Nav.MenuItems.RemoveAt(from);
                // The header index is read again because RemoveAt shifts DevicesHeader down by one
                // when the item sat before it.
                Nav.MenuItems.Insert(Nav.MenuItems.IndexOf(DevicesHeader) + 1 + position, item);
                if (keepSelected) Nav.SelectedItem = item;
            }
        }
    }

    /// <summary>
    /// Fixed names map to their items, and any other string is looked up as a device id; an unknown
    /// id leaves the current selection unchanged.
    /// </summary>
    private void Select(string page) =>
        Nav.SelectedItem = page switch
        {
            DefaultPage => StatusItem,
            "pair" => PairItem,
            "voice" => VoiceItem,
            "general" => GeneralItem,
            _ => _deviceItems.GetValueOrDefault(page) ?? Nav.SelectedItem,
        };

    /// <summary>
    /// Shows the new page and jumps to the top without animation. In minimal mode it also closes
    /// the overlay pane, so the page is not hidden.
    /// </summary>
    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        ShowSelectedPage();
        PageScroll.ChangeView(null, 0, null, true);
        if (Nav.PaneDisplayMode == NavigationViewPaneDisplayMode.LeftMinimal) Nav.IsPaneOpen = false;
    }

    /// <summary>
    /// Example: at 700 DIPs the pane becomes LeftMinimal and closed; at 800 it becomes Left and
    /// opens.
    /// </summary>
    private void OnNavSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var full = e.NewSize.Width >= FullPaneWidth;
        var mode = full ? NavigationViewPaneDisplayMode.Left : NavigationViewPaneDisplayMode.LeftMinimal;
        if (Nav.PaneDisplayMode != mode)
        {
            Nav.PaneDisplayMode = mode;
            Nav.IsPaneOpen = full;
        }
        else if (full && !Nav.IsPaneOpen) Nav.IsPaneOpen = true;
    }

    /// <summary>
    /// The title bar's pane toggle shows only in Minimal display mode; OnPaneToggleRequested then
    /// opens and closes the pane.
    /// </summary>
    private void OnNavDisplayModeChanged(NavigationView sender, NavigationViewDisplayModeChangedEventArgs args) =>
        AppTitleBar.IsPaneToggleButtonVisible = args.DisplayMode == NavigationViewDisplayMode.Minimal;

    private void OnPaneToggleRequested(TitleBar sender, object args) => Nav.IsPaneOpen = !Nav.IsPaneOpen;

    /// <summary>
    /// The selected item's Tag picks the page. Fixed pages are matched by name, and any other tag
    /// is matched against device ids to fill the device page. Selecting pair first fetches pairing
    /// data if the snapshot has none.
    /// </summary>
    private void ShowSelectedPage()
    {
        var page = (Nav.SelectedItem as NavigationViewItem)?.Tag as string ?? "";
        // The device page is hidden first and shown again only if the tag matches a device in the
        // snapshot.
        DevicePage.Visibility = Visibility.Collapsed;
        StatusPage.Visibility = page == DefaultPage ? Visibility.Visible : Visibility.Collapsed;
        PairPage.Visibility = page == "pair" ? Visibility.Visible : Visibility.Collapsed;
        VoicePage.Visibility = page == "voice" ? Visibility.Visible : Visibility.Collapsed;
        GeneralPage.Visibility = page == "general" ? Visibility.Visible : Visibility.Collapsed;
        if (page == "pair")
        {
            OpenPairing();
            if (_status?.Pairing is { } pairing) ShowPairing(pairing);
        }
        if (_status?.Devices.FirstOrDefault(device => device.Id == page) is { } device)
        {
            ShowDevice(_status, device);
            DevicePage.Visibility = Visibility.Visible;
        }
    }

    private void ShowStatus(StatusJson status)
    {
        StatusHostName.Text = status.HostName;
        StatusDetail.Text = DetailLine(status);
        // Invariant culture formats the port without culture-specific digit grouping.
        DetailsPort.Text = status.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DetailsFingerprint.Text = status.Fingerprint;
        PauseButton.Visibility = status.Paused ? Visibility.Collapsed : Visibility.Visible;
        ResumeButton.Visibility = status.Paused ? Visibility.Visible : Visibility.Collapsed;

        ConnectedSection.Visibility = status.Connected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tabs separate fields and newlines separate devices, so any change in name, id, viewing
        // flag or order changes the key.
        var key = string.Join("\n", status.Connected.Select(device =>
            $"{device.Id}\t{device.Name}\t{device.Viewing}"));
        if (key != _connectedKey)
        {
            _connectedKey = key;
            ConnectedList.Children.Clear();
            foreach (var device in status.Connected)
                ConnectedList.Children.Add(ConnectedRow(device.Name, device.Viewing));
        }

        if (status.Remote is { } remote)
        {
            RemoteSection.Visibility = Visibility.Visible;
            RemoteSwitch.IsOn = remote.Enabled;
            RemoteStateCard.Visibility = remote.Enabled ? Visibility.Visible : Visibility.Collapsed;
            RemoteStateText.Text = RemoteSummary(remote);
        }
        else RemoteSection.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Priority: paused, then no connection, then the first device viewing the screen, otherwise
    /// the first connected device's name.
    /// </summary>
    private static string DetailLine(StatusJson status)
    {
        if (status.Paused) return "En pausa: los móviles no pueden conectarse ni controlar este equipo.";
        if (status.Connected.Count == 0) return "Esperando a un móvil";
        foreach (var device in status.Connected)
            if (device.Viewing) return $"{device.Name} está viendo la pantalla";
        return $"Conectado a {status.Connected[0].Name}";
    }

    /// <summary>
    /// A port mapping name is added only for the online state; unknown states show as still
    /// connecting.
    /// </summary>
    private static string RemoteSummary(RemoteEntry remote) =>
        remote.State switch
        {
            "online" when remote.PortMapping is { } mapping => $"Accesible (puerto del router abierto con {mapping})",
            "online" => "Accesible",
            "offline" => "No se puede contactar con el servicio de Mighty; reintentando",
            _ => "Conectando…",
        };

    /// <summary>
    /// Builds one connected-device card with three columns: icon, trimmed name in the star column,
    /// and the viewing line only when viewing is true.
    /// </summary>
    private static Border ConnectedRow(string name, bool viewing)
    {
        var grid = new Grid { Style = (Style)Application.Current.Resources["SettingsCardGrid"] };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE8EA", FontSize = 20, Margin = new Thickness(2, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["AccentGlyph"],
        });
        var text = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (viewing)
        {
            var line = TrayPanel.ViewingLine(new TextBlock
            {
                Text = "Viendo la pantalla",
                Style = (Style)Application.Current.Resources["AccentCaption"],
            });
            line.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(line, 2);
            grid.Children.Add(line);
        }
        return new Border { Style = (Style)Application.Current.Resources["SettingsCard"],
            MinHeight = 56, Child = grid };
    }

    private void OnPauseClicked(object sender, RoutedEventArgs e)
    {
        // The pause state is flipped based on the last snapshot; with no snapshot the click does
        // nothing.
        if (!Live || _status is not { } status) return;
        NativeMethods.SetPaused(!status.Paused);
        PollStatus();
    }

    private void OnRemoteToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live) return;
        NativeMethods.SetAllowRemote(RemoteSwitch.IsOn);
        PollStatus();
    }

    /// <summary>
    /// Device currently shown on the device page; the permission, disconnect and revoke handlers
    /// act on it.
    /// </summary>
    private DeviceEntry? _shownDevice;

    /// <summary>
    /// Fills the device page from the snapshot, which ShowSelectedPage does on every poll while the
    /// page is open.
    /// </summary>
    private void ShowDevice(StatusJson status, DeviceEntry device)
    {
        _shownDevice = device;
        var connected = status.Connected.Any(other => other.Id == device.Id);
        DeviceTitle.Text = device.Name;
        DeviceIconOn.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        DeviceIconOff.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        var viewing = status.IsViewing(device.Id);
        DeviceState.Text = viewing ? "Viendo la pantalla" : connected ? "Conectado ahora" : "Desconectado";
        DeviceViewingIcon.Visibility = viewing ? Visibility.Visible : Visibility.Collapsed;
        if (viewing)
            DeviceState.Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"];
        else DeviceState.ClearValue(TextBlock.ForegroundProperty);
        // Connected: shows the pairing time, or a generic line if PairedAt is 0. Not connected:
        // shows the last-seen time, or never connected if LastSeen is 0.
        DeviceDetail.Text = connected
            ? device.PairedAt == 0 ? "Puede usar el ratón y el teclado de este equipo"
                : $"Emparejado {Ago.Text(device.PairedAt)}"
            : device.LastSeen == 0 ? "Todavía no se ha conectado"
                : $"Último uso {Ago.Text(device.LastSeen)}";
        DisconnectButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        RevokeQuestion.Text = $"¿Revocar el acceso de {device.Name}?";
        // The longer warning is shown only when the account has more than one device.
        RevokeDetail.Text = device.AccountDevices > 1
            ? "Tendrá que emparejarse otra vez. Los demás dispositivos de su cuenta de iCloud " +
                "siguen funcionando; los nuevos necesitarán el código."
            : "Tendrá que volver a emparejarse.";
        // Switches are set under _updating so the toggled handlers do not echo the stored values
        // back.
        _updating = true;
        ScreenSwitch.IsOn = device.AllowScreen;
        ClipboardSwitch.IsOn = device.AllowClipboard;
        FilesSwitch.IsOn = device.AllowFiles;
        _updating = false;
    }

    private void OnPermissionToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live || _shownDevice is not { } device) return;
        // Screen and clipboard go together in one native call, so both current switch values are
        // sent whichever one changed.
        NativeMethods.SetPermissions(device.Id, ScreenSwitch.IsOn, ClipboardSwitch.IsOn);
    }

    private void OnFilesToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live || _shownDevice is not { } device) return;
        NativeMethods.SetFilesPermission(device.Id, FilesSwitch.IsOn);
    }

    private void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        if (!Live || _shownDevice is not { } device) return;
        NativeMethods.Disconnect(device.Id);
        PollStatus();
    }

    private void OnRevokeConfirmed(object sender, RoutedEventArgs e)
    {
        // The flyout is closed even for a fixture window, so the confirm button never leaves it
        // open.
        RevokeFlyout.Hide();
        if (!Live || _shownDevice is not { } device) return;
        NativeMethods.Revoke(device.Id);
        PollStatus();
    }

    internal void ShowDevicePage(string id) => Select(id);
    internal void ShowGeneralPage() => Select("general");

    /// <summary>
    /// Marker file in the data directory; its existence means the setup extras step is done.
    /// </summary>
    private static string ExtrasDonePath => Path.Combine(NativeMethods.DataDir(), "setup-extras-done");

    private void ShowSetup(StatusJson status)
    {
        // Extras show when the marker is missing and auto-start is off; a fixture overrides both
        // checks.
        var extras = _fixture?.SetupExtras ?? (!File.Exists(ExtrasDonePath) && !NativeMethods.AutoStartEnabled());
        SetupStepText.Text = $"Paso {(extras ? 1 : 2)} de {SetupSteps}";
        SetupExtras.Visibility = extras ? Visibility.Visible : Visibility.Collapsed;
        SetupPair.Visibility = extras ? Visibility.Collapsed : Visibility.Visible;
        if (extras) return;
        // Uses the snapshot's pairing data, or fetches it from the native side in a live window.
        var pairing = status.Pairing
            ?? (Live ? NativeMethods.MightyPairingJson() is { } json ? StatusJson.ParsePairing(json) : null
                : null);
        var url = pairing?.Url;
        // Redraws only for a new URL, so the QR code is not rebuilt on every poll.
        if (url is null || url == _setupUrl) return;
        _setupUrl = url;
        SetupCode.Text = pairing!.Name;
        DrawQr(url, SetupQr, SetupQrCanvas);
    }

    /// <summary>
    /// Turns the QR module matrix into one rectangle per horizontal run of dark modules, each
    /// module one unit square. The canvas is sized to the module count in units. Example: a row
    /// 01110 yields one rectangle at x 1 with width 3.
    /// </summary>
    private static void DrawQr(string url, Microsoft.UI.Xaml.Shapes.Path path, Microsoft.UI.Xaml.Controls.Canvas canvas)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        // Rectangles never overlap, so the fill rule only has to fill each rectangle.
        var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
        var size = data.ModuleMatrix.Count;
        for (var y = 0; y < size; y++)
        {
            var row = data.ModuleMatrix[y];
            for (var x = 0; x < size; x++)
            {
                if (!row[x]) continue;
                var start = x;
                while (x + 1 < size && row[x + 1]) x++;
                geometry.Children.Add(new RectangleGeometry { Rect = new Windows.Foundation.Rect(start, y, x - start + 1, 1) });
            }
        }
        path.Data = geometry;
        canvas.Width = size;
        canvas.Height = size;
    }

    /// <summary>
    /// Checking the box turns on the AutoStart switch, which fires OnAutoStartToggled because
    /// _updating is false. If the marker write fails, the error is ignored and the extras step
    /// comes back unless auto-start got enabled.
    /// </summary>
    private void OnSetupContinueClicked(object sender, RoutedEventArgs e)
    {
        if (!Live) return;
        if (SetupAutoStart.IsChecked == true) AutoStart.IsOn = true;
        try
        {
            Directory.CreateDirectory(NativeMethods.DataDir());
            File.WriteAllText(ExtrasDonePath, "");
        }
        catch (Exception) { }
        PollStatus();
    }

    /// <summary>
    /// App.InstallingUpdate overrides the reported state. The title bar button shows for available,
    /// downloading, ready and installing. The settings text, buttons and auto switch follow the
    /// update entry, and a null entry means updates are off.
    /// </summary>
    private void ShowUpdate(UpdateEntry? update)
    {
        UpdateTitle.Text = $"Versión {WindowsUpdater.AppVersion}";
        var installing = App.InstallingUpdate;
        // Example: a state of checking maps to null, so the title bar button is hidden.
        var state = installing ? "installing"
            : update is { Version: not null, State: "available" or "downloading" or "ready" } ? update.State : null;
        switch (state)
        {
            case "available" or "downloading" or "ready" or "installing":
                TitleUpdateText.Text = state is "ready" or "installing"
                    ? "Reiniciar para actualizar" : $"Actualizar a {update!.Version}";
                TitleUpdateGlyph.Visibility = state == "ready" ? Visibility.Collapsed : Visibility.Visible;
                TitleUpdateArrow.Visibility = state == "available" ? Visibility.Visible : Visibility.Collapsed;
                var busy = state is "downloading" or "installing";
                TitleUpdateProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                TitleUpdateProgress.IsIndeterminate = state == "installing";
                // Progress is read as a fraction: 0.42 shows 42 %.
                TitleUpdateProgress.Value = state == "downloading" ? update!.Progress : 0;
                TitleUpdateProgress.IsActive = busy;
                // Only available and ready react to clicks; downloading and installing stay
                // visible but inert.
                var clickable = state is "available" or "ready";
                TitleUpdateButton.IsHitTestVisible = clickable;
                TitleUpdateButton.IsTabStop = clickable;
                ToolTipService.SetToolTip(TitleUpdateButton, state switch
                {
                    "available" => $"Descarga Mighty {update!.Version}; después reinicia para instalarla.",
                    "downloading" => $"Descargando Mighty {update!.Version}… " +
                        $"{Math.Round(update.Progress * 100)} %",
                    "installing" => $"Instalando Mighty {update?.Version}…",
                    _ => "Mighty se reinicia para terminar; tarda unos segundos.",
                });
                TitleUpdateButton.Visibility = Visibility.Visible;
                break;
            default:
                TitleUpdateButton.Visibility = Visibility.Collapsed;
                break;
        }
        UpdateInstalling.IsActive = installing;
        UpdateInstalling.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        // The check button hides when updates are off, while installing, or once an update is
        // ready.
        UpdateButton.Visibility = update is null || installing || update.State == "ready"
            ? Visibility.Collapsed : Visibility.Visible;
        if (update is null)
        {
            UpdateText.Text = "Las actualizaciones están desactivadas en las versiones de desarrollo.";
            AutoUpdateSwitch.IsEnabled = false;
            return;
        }
        AutoUpdateSwitch.IsEnabled = true;
        AutoUpdateSwitch.IsOn = update.Auto;
        // An install error recorded by App takes precedence over the state text.
        UpdateText.Text = App.UpdateInstallError ?? update.State switch
        {
            "checking" => "Buscando actualizaciones…",
            "downloading" => $"Descargando {update.Version}… {Math.Round(update.Progress * 100)} %",
            "ready" => $"La versión {update.Version} está lista para instalar.",
            "available" => $"La versión {update.Version} está disponible.",
            "failed" => "No se han podido buscar actualizaciones.",
            "up_to_date" => "Mighty está actualizado.",
            _ => "Las actualizaciones están desactivadas en las versiones de desarrollo.",
        };
        UpdateButton.IsEnabled = update.State is not "checking" and not "downloading" and not "idle";
    }

    /// <summary>
    /// The section shows only when the entry reports Available. Buttons, text and progress follow
    /// its state, and a pending sign-in opens the auth URL once it appears.
    /// </summary>
    private void ShowTailscale(TailscaleEntry? tailscale)
    {
        TailscaleSection.Visibility = tailscale is { Available: true }
            ? Visibility.Visible : Visibility.Collapsed;
        if (tailscale is not { Available: true }) return;
        // On a dark theme the light logo is shown, and the reverse.
        var dark = Root.ActualTheme == ElementTheme.Dark;
        TailscaleLogoLight.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
        TailscaleLogoDark.Visibility = dark ? Visibility.Collapsed : Visibility.Visible;
        var running = tailscale.State == "running";
        // States that show progress and the cancel button instead of sign-in.
        var busy = tailscale.State is "starting" or "connecting" or "needs_login"
            or "needs_machine_auth" or "stopped";
        if (_tailscaleOpenPending && tailscale.State == "needs_login"
            && SignInUri(tailscale.AuthUrl) is { } signIn)
        {
            _tailscaleOpenPending = false;
            OpenInBrowser(signIn);
        }
        // Any state outside busy, such as running or error, drops a pending auto-open.
        if (!busy) _tailscaleOpenPending = false;
        TailscaleTitle.Text = !running ? "Inicia sesión en Tailscale"
            : tailscale.Account ?? tailscale.Tailnet ?? "Tailscale";
        TailscaleText.Text = tailscale.State switch
        {
            "running" => tailscale.Tailnet is { } network && network != tailscale.Account
                ? network : "Conectado a tu tailnet",
            "needs_login" => "Termina de iniciar sesión en el navegador.",
            "needs_machine_auth" => "Esperando a que un administrador de tu tailnet apruebe este equipo.",
            "starting" or "connecting" or "stopped" => "Conectando…",
            _ => "Accede a Mighty de forma segura desde tus otros dispositivos.",
        };
        TailscaleError.Text = tailscale.Error ?? "";
        TailscaleError.Visibility = tailscale.State == "error" && tailscale.Error is not null
            ? Visibility.Visible : Visibility.Collapsed;
        TailscaleProgress.IsActive = busy;
        TailscaleProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        TailscaleOpenButton.Visibility = tailscale.State == "needs_login"
            ? Visibility.Visible : Visibility.Collapsed;
        TailscaleSignInButton.Visibility = running || busy ? Visibility.Collapsed : Visibility.Visible;
        TailscaleSignOutButton.Visibility = running || busy ? Visibility.Visible : Visibility.Collapsed;
        TailscaleSignOutButton.Content = running ? "Cerrar sesión" : "Cancelar";
        TailscaleNodeCard.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        TailscaleNode.Text = string.Join(" · ",
            new[] { tailscale.DnsName, tailscale.Ipv4 }.Where(part => !string.IsNullOrEmpty(part)));
    }

    /// <summary>
    /// Accepts only an absolute https URL; anything else returns null and nothing is opened.
    /// </summary>
    private static Uri? SignInUri(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    private static void OpenInBrowser(Uri uri)
    {
        // Shell execute hands the URL to the default browser; a failure to launch is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private void OnTailscaleSignInClicked(object sender, RoutedEventArgs e)
    {
        if (!Live) return;
        // The flag is set before the call, so the poll right after can already open the auth URL.
        _tailscaleOpenPending = true;
        NativeMethods.TailscaleSignIn();
        PollStatus();
    }

    private void OnTailscaleOpenClicked(object sender, RoutedEventArgs e)
    {
        if (SignInUri(_status?.Tailscale?.AuthUrl) is { } uri) OpenInBrowser(uri);
    }

    private void OnTailscaleSignOutClicked(object sender, RoutedEventArgs e)
    {
        if (!Live) return;
        _tailscaleOpenPending = false;
        NativeMethods.TailscaleSignOut();
        PollStatus();
    }

    private void OnTitleUpdateClicked(object sender, RoutedEventArgs e)
    {
        // Acts on the last snapshot: available starts a download, ready installs, and other states
        // only poll.
        if (!Live || App.InstallingUpdate || _status?.Update is not { } update) return;
        switch (update.State)
        {
            case "available":
                App.ClearUpdateError();
                NativeMethods.DownloadUpdate();
                break;
            case "ready":
                App.InstallUpdate(update);
                break;
        }
        PollStatus();
    }

    private void OnUpdateClicked(object sender, RoutedEventArgs e)
    {
        // A null update entry means updates are off, so no check is started.
        if (!Live || _status?.Update is null) return;
        App.ClearUpdateError();
        NativeMethods.CheckForUpdates();
        PollStatus();
    }

    private void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live) return;
        NativeMethods.SetAutoUpdate(AutoUpdateSwitch.IsOn);
        PollStatus();
    }

    private void OnVoiceToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live) return;
        NativeMethods.SetVoiceEnabled(VoiceSwitch.IsOn);
        PollStatus();
    }

    internal void StartPairing() => Select("pair");

    /// <summary>
    /// Fetches pairing data only when the snapshot has none and stores it in _status with a with
    /// copy. ShowSelectedPage can then draw it, and the next poll replaces it.
    /// </summary>
    private void OpenPairing()
    {
        if (!Live || _status is not { Pairing: null }) return;
        var json = NativeMethods.MightyPairingJson();
        if (json is not null) _status = _status with { Pairing = StatusJson.ParsePairing(json) };
    }

    private void ShowPairing(DeviceEntry pairing)
    {
        var url = pairing.Url;
        if (url is null || url == _pairUrl) return;
        _pairUrl = url;
        PairCode.Text = pairing.Name;
        DrawQr(url, PairQr, PairQrCanvas);
    }

    /// <summary>
    /// True while the approval dialog is open.
    /// </summary>
    internal bool IsAskingApproval { get; private set; }

    /// <summary>
    /// Waits up to 40 tries of 50 ms (2 seconds) for the window's XamlRoot, then asks whether to
    /// allow the device. Both checkboxes default to on. Closing the dialog counts as a rejection,
    /// and the checkbox values are sent with that answer.
    /// </summary>
    internal async Task AskApprovalAsync(PairingRequestEvent request)
    {
        IsAskingApproval = true;
        var guard = 0;
        while (Content.XamlRoot is null && guard++ < 40) await Task.Delay(50);
        var screen = new CheckBox { Content = "Ver la pantalla", IsChecked = true };
        var clipboard = new CheckBox { Content = "Portapapeles", IsChecked = true };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"«{request.DeviceName}» quiere controlar este equipo.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(screen);
        panel.Children.Add(clipboard);
        var dialog = new ContentDialog
        {
            Title = "Emparejar dispositivo",
            Content = panel,
            PrimaryButtonText = "Permitir",
            CloseButtonText = "Rechazar",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        ContentDialogResult result;
        try { result = await dialog.ShowAsync(); }
        finally { IsAskingApproval = false; }
        if (!Live) return;
        NativeMethods.MightyAnswerPairing(
            request.DeviceKey, screen.IsChecked == true, clipboard.IsChecked == true,
            result == ContentDialogResult.Primary);
        PollStatus();
    }

    private void OnHostNameChanged(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only names are not sent.
        if (_updating || !Live || string.IsNullOrWhiteSpace(HostName.Text)) return;
        NativeMethods.SetHostName(HostName.Text);
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        if (_updating || !Live) return;
        NativeMethods.SetAutoStart(AutoStart.IsOn);
    }

    private void OnQuitClicked(object sender, RoutedEventArgs e)
    {
        if (!Live) return;
        // Stops the native side and removes the tray icon, as the tray menu's Salir does.
        (Application.Current as App)?.Dispose();
        // Exit is queued, so it runs after this click handler has returned.
        DispatcherQueue.GetForCurrentThread().TryEnqueue(() => Application.Current.Exit());
    }
}
