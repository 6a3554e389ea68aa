/*
 * Declares immutable positional records that bundle device permissions with voice, update,
 * remote-access and Tailscale status; as records they compare by value and are altered through
 * with-expressions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Mighty;

/// <summary>
/// The trailing parameters have defaults, so callers may omit them: LastSeen, PairedAt and
/// AccountDevices then read as 0 and AllowFiles as false.
/// </summary>
internal record DeviceEntry(string Id, string Name, bool AllowScreen, bool AllowClipboard, string Url, ulong LastSeen = 0, ulong PairedAt = 0, bool AllowFiles = false, int AccountDevices = 0);
internal sealed record VoiceEntry(bool Enabled, string State, double Progress, string Summary);
internal sealed record UpdateEntry(string State, string Version, double Progress, string File, string Error, bool Auto, bool InstallNow);
internal sealed record RemoteEntry(bool Enabled, string State, string PortMapping);
internal sealed record TailscaleEntry(bool Available, string State, string AuthUrl, string Tailnet, string Account, string Ipv4, string DnsName, string Error);
