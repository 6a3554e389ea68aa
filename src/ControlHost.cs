/*
 * Turns JSON text from a host into immutable records: StatusJson.Parse builds a full status
 * snapshot, ParsePairing builds a single pairing entry, and PairingRequestEvent.Parse recognises
 * one event type. Each parser opens a JsonDocument and copies every value it needs into records
 * before the document is disposed. Required properties are read with GetProperty, so a missing
 * required property throws instead of yielding a default.
 */
namespace Mighty;

using System.Text.Json;

internal sealed record StatusJson(
  uint Version,
  string HostName,
  ushort Port,
  string Fingerprint,
  bool Paused,
  IReadOnlyList<(string Id, string Name, bool Viewing)> Connected,
  IReadOnlyList<DeviceEntry> Devices,
  DeviceEntry? Pairing,
  VoiceEntry? Voice,
  UpdateEntry? Update = null,
  RemoteEntry? Remote = null,
  TailscaleEntry? Tailscale = null)
{
  /// <summary>
  /// Yields names in the order of the connected list, duplicates included.
  /// </summary>
  public IEnumerable<string> ConnectedNames => Connected.Select(device => device.Name);

  // whether the client sits in front of a screen right now
  public bool IsViewing(string id) =>
    Connected.Any(device => device.Id == id && device.Viewing);

  /// <summary>
  /// Returns the same Pairing entry, which Parse fills with an empty id, the pairing code in the
  /// slot that device entries use for the name, both flags false, and the url.
  /// </summary>
  public DeviceEntry? PairingAsDevice => Pairing;

  public static StatusJson Parse(string json)
  {
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    // The pairing, voice, update, remote and tailscale sections are optional. If one is absent or
    // is not a JSON object (for example null), it becomes null, but once it is present as an
    // object all of its listed fields are required.
    var pairing = root.TryGetProperty("pairing", out var pairingValue) &&
                  pairingValue.ValueKind == JsonValueKind.Object
      ? new DeviceEntry(
        "",
        pairingValue.GetProperty("code").GetString() ?? "",
        false, false, pairingValue.GetProperty("url").GetString())
      : null;
    var voice = root.TryGetProperty("voice", out var voiceValue) &&
                voiceValue.ValueKind == JsonValueKind.Object
      ? new VoiceEntry(
        voiceValue.GetProperty("enabled").GetBoolean(),
        voiceValue.GetProperty("state").GetString() ?? "",
        voiceValue.GetProperty("progress").GetDouble(),
        voiceValue.GetProperty("summary").GetString() ?? "")
      : null;
    // GetString returns null for JSON null, so version, file and error may be null, while state
    // falls back to an empty string.
    var update = root.TryGetProperty("update", out var updateValue) &&
                 updateValue.ValueKind == JsonValueKind.Object
      ? new UpdateEntry(
        updateValue.GetProperty("state").GetString() ?? "",
        updateValue.GetProperty("version").GetString(),
        updateValue.GetProperty("progress").GetDouble(),
        updateValue.GetProperty("file").GetString(),
        updateValue.GetProperty("error").GetString(),
        updateValue.GetProperty("auto").GetBoolean(),
        updateValue.GetProperty("install_now").GetBoolean())
      : null;
    // port_mapping alone may be missing or of any non-string kind, and then it becomes null.
    var remote = root.TryGetProperty("remote", out var remoteValue) &&
                 remoteValue.ValueKind == JsonValueKind.Object
      ? new RemoteEntry(
        remoteValue.GetProperty("enabled").GetBoolean(),
        remoteValue.GetProperty("state").GetString() ?? "",
        remoteValue.TryGetProperty("port_mapping", out var portMapping) &&
        portMapping.ValueKind == JsonValueKind.String
          ? portMapping.GetString()
          : null)
      : null;
    var tailscale = root.TryGetProperty("tailscale", out var tailscaleValue) &&
                    tailscaleValue.ValueKind == JsonValueKind.Object
      ? new TailscaleEntry(
        tailscaleValue.GetProperty("available").GetBoolean(),
        tailscaleValue.GetProperty("state").GetString() ?? "",
        tailscaleValue.GetProperty("auth_url").GetString(),
        tailscaleValue.GetProperty("tailnet").GetString(),
        tailscaleValue.GetProperty("account").GetString(),
        tailscaleValue.GetProperty("ipv4").GetString(),
        tailscaleValue.GetProperty("dns_name").GetString(),
        tailscaleValue.GetProperty("error").GetString())
      : null;
    // Pairing is passed as null and then set through the with expression, so the returned copy
    // carries the parsed pairing entry. A missing last_seen, paired_at or account_devices reads as
    // 0.
    return new StatusJson(
      root.GetProperty("version").GetUInt32(),
      root.GetProperty("host_name").GetString() ?? "",
      root.GetProperty("port").GetUInt16(),
      root.GetProperty("fingerprint").GetString() ?? "",
      root.GetProperty("paused").GetBoolean(),
      ParseList(root.GetProperty("connected"), device => (
        device.GetProperty("id").GetString() ?? "",
        device.GetProperty("name").GetString() ?? "",
        // a client too old to report it counts as not viewing
        device.TryGetProperty("viewing", out var viewingValue) &&
        viewingValue.GetBoolean()
      )),
      ParseList(root.GetProperty("devices"), device => new DeviceEntry(
        device.GetProperty("id").GetString() ?? "",
        device.GetProperty("name").GetString() ?? "",
        device.GetProperty("allow_screen").GetBoolean(),
        device.GetProperty("allow_clipboard").GetBoolean(),
        null,
        LastSeen: device.TryGetProperty("last_seen", out var lastSeen)
          ? lastSeen.GetUInt64()
          : 0ul,
        PairedAt: device.TryGetProperty("paired_at", out var pairedAt)
          ? pairedAt.GetUInt64()
          : 0ul,
        // a host too old to report it treats files as off
        AllowFiles: device.TryGetProperty("allow_files", out var allowFiles) &&
                    allowFiles.GetBoolean(),
        AccountDevices: device.TryGetProperty("account_devices", out var accountDevices)
          ? accountDevices.GetInt32()
          : 0
      )),
      null,
      voice,
      update,
      remote,
      tailscale) with { Pairing = pairing };
  }

  /// <summary>Parses a pairing payload that holds only a code and a url.</summary>
  public static DeviceEntry ParsePairing(string json)
  {
    // Unlike the pairing section in Parse, the root itself is the pairing object here, and its
    // kind is not checked.
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    return new DeviceEntry(
      "", root.GetProperty("code").GetString() ?? "",
      false, false, root.GetProperty("url").GetString());
  }

  /// <summary>
  /// ToList reads the elements at once, while the JsonDocument is still alive. A connected or
  /// devices value that is not an array, such as null, gives an empty list.
  /// </summary>
  static IReadOnlyList<T> ParseList<T>(
    JsonElement array, Func<JsonElement, T> take) =>
    array.ValueKind == JsonValueKind.Array
      ? array.EnumerateArray().Select(take).ToList()
      : Array.Empty<T>();
}

internal sealed record PairingRequestEvent(string DeviceKey, string DeviceName)
{
  /// <summary>
  /// Returns null when t is any other string or JSON null. A missing t throws, and device_key and
  /// device_name are read only when the type matches.
  /// </summary>
  public static PairingRequestEvent? Parse(string json)
  {
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    return root.GetProperty("t").GetString() != "pairing_request"
      ? null
      : new PairingRequestEvent(
        root.GetProperty("device_key").GetString() ?? "",
        root.GetProperty("device_name").GetString() ?? "");
  }
}
