using Mighty.Native;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using Windows.System;

namespace Mighty;

/// <summary>The tray window content: a compact panel summary of the host and quick controls, built
/// for fast scanning. The hero status line, pairing button, the Mighty quick switch and the voice
/// tile create the same object every time and are refreshed in place; the (rare) list of paired
/// devices is only rebuilt when it changes.</summary>
public sealed partial class TrayPanel : UserControl
{
    /// <summary>How many devices to list before offering the full page.</summary>
    private const int ShownDevices = 5;

    /// <summary>
    /// Set while Update writes the controls, so the Toggled event raised by setting
    /// ActiveSwitch.IsOn is not taken for a user action and sent back as a pause request.
    /// </summary>
    private bool _updating;
    private string _devicesKey = "";

    /// <summary>Fired when the panel wants the window to go away (Escape).</summary>
    internal event Action? DismissRequested;

    /// <summary>Whether the panel's commands do anything. Off in the designer sample.</summary>
    internal bool Live { get; init; } = true;

    public TrayPanel()
    {
        InitializeComponent();

        var icon = Path.Combine(AppContext.BaseDirectory, "icon.ico");

        if (File.Exists(icon))
            AppIcon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new(icon));
    }

    /// <summary>Update the panel for a fresh status snapshot. The toggles and ticking values are
    /// updated in place; only the (rare) device list is rebuilt, and only when it changes.</summary>
    internal void Update(StatusJson status)
    {
        _updating = true;

        try
        {
            StatusLine.Text = Summary(status);
            // The switch is "on" while not paused, the inverse of the pause tile below.
            ActiveSwitch.IsOn = !status.Paused;

            VoiceTile.IsChecked = status.Voice?.Enabled ?? false;

            // The pause tile is lit while paused and says where a click takes things.
            PauseTile.IsChecked = status.Paused;
            PauseLabel.Text = status.Paused ? "Reanudar" : "Pausar";
            PauseGlyph.Visibility = status.Paused ? Visibility.Collapsed : Visibility.Visible;
            ResumeGlyph.Visibility = status.Paused ? Visibility.Visible : Visibility.Collapsed;
            ToolTipService.SetToolTip(PauseTile, status.Paused ? "Reanudar Mighty" : "Pausar Mighty");

            var (updateText, updateEnabled) = App.UpdateCommand(status.Update);
            UpdateRow.Visibility = status.Update?.State is "available" or "downloading" or "ready"
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateRowText.Text = updateText;
            UpdateRow.IsEnabled = updateEnabled;
        }
        finally
        {
            // Cleared in finally so a throw partway through cannot leave user toggles ignored for
            // good.
            _updating = false;
        }

        // Runs outside the _updating window; the device rows raise no events that check it.
        UpdateDevices(status);
    }

    private static string Summary(StatusJson status)
    {
        if (status.Paused) return "En pausa";

        var connected = status.ConnectedNames.ToList();

        // Two connected phones read "Conectado a A y 1 más": the first name plus the count of the
        // others.
        return connected.Count switch
        {
            0 => "Sin móviles conectados",
            1 => $"Conectado a {connected[0]}",
            _ => $"Conectado a {connected[0]} y {connected.Count - 1} más"
        };
    }

    /// <summary>List the most recently used devices, current ones first - and rebuild the rows
    /// only when what is listed actually changed.</summary>
    private void UpdateDevices(StatusJson status)
    {
        // Devices whose id appears among the connected ones sort first and show as online; the
        // rest are ordered by LastSeen, newest first.
        var connected = status.Connected.Select(device => device.Id).ToHashSet();

        var shown = status.Devices
            .OrderByDescending(device => connected.Contains(device.Id))
            .ThenByDescending(device => device.LastSeen)
            .Take(ShownDevices)
            .Select(device => (
                device.Id,
                device.Name,
                Online: connected.Contains(device.Id),
                Viewing: status.IsViewing(device.Id),
                Detail: status.IsViewing(device.Id)
                    ? "Viendo la pantalla"
                    : connected.Contains(device.Id)
                        ? "Conectado"
                        : device.LastSeen == 0 ? "Sin usar" : Ago.Capitalized(device.LastSeen)))
            .ToList();

        // Tuples print their fields, so the key covers id, name, online, viewing and caption of
        // every shown row; the total count is appended because the "see all" link text depends on
        // it even when the first five rows stay the same.
        var key = string.Join("\n", shown) + status.Devices.Count;

        // An unchanged key leaves the existing rows alone, so the once-a-second poll does not
        // rebuild buttons under the pointer or drop keyboard focus.
        if (key == _devicesKey)
            return;

        _devicesKey = key;

        DeviceList.Children.Clear();

        foreach (var (id, name, online, viewing, detail) in shown)
            DeviceList.Children.Add(DeviceRow(id, name, online, viewing, detail));

        NoDevices.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With exactly five devices the link stays hidden, since all of them are already listed.
        MoreDevices.Visibility = status.Devices.Count > ShownDevices ? Visibility.Visible : Visibility.Collapsed;
        MoreDevices.Content = $"Ver los {status.Devices.Count} dispositivos";
    }

    /// <summary>A row that opens that device's own page - wake, disconnect and forget live there.</summary>
    private Button DeviceRow(string id, string name, bool online, bool viewing, string detail)
    {
        var layout = new Grid { ColumnSpacing = 12 };

        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        layout.Children.Add(new FontIcon
        {
            Glyph = "\uE8EA",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources[online ? "AccentGlyph" : "PlainGlyph"]
        });

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        labels.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis });
        var caption = new TextBlock
        {
            Text = detail,
            Style = (Style)Application.Current.Resources[online ? "AccentCaption" : "SecondaryCaption"]
        };

        labels.Children.Add(viewing ? ViewingLine(caption) : caption);
        Grid.SetColumn(labels, 1);
        layout.Children.Add(labels);

        var row = new Button
        {
            Content = layout,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(8, 6, 8, 6)
        };

        // The id is captured per row, so each button opens its own device even after the list is
        // rebuilt.
        row.Click += (_, _) => Open(window => window.ShowDevicePage(id));

        return row;
    }

    /// <summary>A status line naming the live session: the eye, then the caption.</summary>
    internal static StackPanel ViewingLine(TextBlock caption)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        line.Children.Add(new FontIcon
        {
            Glyph = "\uE7B3",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["AccentGlyph"]
        });

        line.Children.Add(caption);

        return line;
    }

    /// <summary>Close the panel, then open the main window and let <paramref name="then"/> take it
    /// where it should go.</summary>
    private void Open(Action<MainWindow> then)
    {
        // The designer sample shows the panel without acting on clicks.
        if (!Live)
            return;

        // The panel is hidden before the main window opens, so its deactivation does not race the
        // new window.
        DismissRequested?.Invoke();
        (Application.Current as App)?.OpenMainWindow(then);
    }

    private void OnActiveToggled(object sender, RoutedEventArgs e)
    {
        if (!_updating && Live)
            NativeMethods.SetPaused(!ActiveSwitch.IsOn);
    }

    private void OnPauseTileClicked(object sender, RoutedEventArgs e)
    {
        // A ToggleButton flips IsChecked before Click fires, so the new checked state is the pause
        // being asked for.
        if (Live)
            NativeMethods.SetPaused(PauseTile.IsChecked == true);
    }

    private void OnVoiceTileClicked(object sender, RoutedEventArgs e)
    {
        if (Live)
            NativeMethods.SetVoiceEnabled(VoiceTile.IsChecked == true);
    }

    private void OnUpdateRowClicked(object sender, RoutedEventArgs e)
    {
        if (!Live)
            return;

        DismissRequested?.Invoke();
        App.RunUpdateCommand();
    }

    private void OnPairClicked(object sender, RoutedEventArgs e) => Open(window => window.StartPairing());

    private void OnSettingsClicked(object sender, RoutedEventArgs e) => Open(window => window.ShowGeneralPage());

    /// <summary>
    /// Opening the main window with no further step lands on its default page.
    /// </summary>
    private void OnMoreDevicesClicked(object sender, RoutedEventArgs e) => Open(_ => { });

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            // Marked handled so Escape goes no further than closing the menu.
            e.Handled = true;
            DismissRequested?.Invoke();
        }
    }
}
