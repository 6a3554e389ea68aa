/*
 * Drives the native core through NativeMethods as the app does. Each test starts the core on its
 * own new temporary data folder and plays a phone by appending command lines to phone.txt in that
 * folder. Results are read back through the status and pairing JSON, the event queue and the
 * rejected-event counter. Dispose stops the core and then deletes the folder.
 */
using Mighty.Native;
using Xunit;

namespace Mighty.Tests;

/// <summary>Through NativeMethods as the app calls it, with the native core's stand-in as the peer.
/// The core is one per process, so every test that uses it stays in this collection.</summary>
[Collection("native core")]
public class NativeCoreTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("mighty-").FullName;

    /// <summary>
    /// A start result other than 0 fails the test before it runs.
    /// </summary>
    public NativeCoreTests() => Assert.Equal(0, NativeMethods.MightyStart(_dataDir));

    private static StatusJson Status() => StatusJson.Parse(NativeMethods.MightyStatusJson()!);

    /// <summary>
    /// The current pairing code is carried in the pairing entry's Name.
    /// </summary>
    private static string Code() => StatusJson.ParsePairing(NativeMethods.MightyPairingJson()!).Name;

    /// <summary>What a phone does, as the stand-in reads it from the data folder.</summary>
    private void Phone(string line) => File.AppendAllText(Path.Combine(_dataDir, "phone.txt"), line + "\n");

    /// <summary>
    /// Sends a pair line with the current code, takes the request it queues and approves it with
    /// screen and clipboard both allowed.
    /// </summary>
    private void Pair(string key, string name)
    {
        Phone($"pair {key} {Code()} {name}");
        var request = PairingRequestEvent.Parse(NativeMethods.NextEventJson()!)!;
        NativeMethods.MightyAnswerPairing(request.DeviceKey, true, true, true);
    }

    [Fact]
    public void ApprovedPairingRequestBecomesAConnectedDevice()
    {
        var code = Code();
        Phone($"pair phone-1 {code} Móvil de Ana");

        var request = PairingRequestEvent.Parse(NativeMethods.NextEventJson()!)!;
        Assert.Equal(new PairingRequestEvent("phone-1", "Móvil de Ana"), request);
        // The booleans map to screen, clipboard and approval, as this assertion and the rejection
        // in the next test show.
        Assert.Equal(0, NativeMethods.MightyAnswerPairing(request.DeviceKey, true, false, true));

        var status = Status();
        var device = Assert.Single(status.Devices);
        Assert.Equal(("phone-1", "Móvil de Ana", true, false), (device.Id, device.Name, device.AllowScreen, device.AllowClipboard));
        Assert.True(device.PairedAt > 0);
        Assert.Equal(["Móvil de Ana"], status.ConnectedNames);
        // A code is used once: approving a pairing replaces it.
        Assert.NotEqual(code, status.Pairing!.Name);
    }

    [Fact]
    public void WrongCodesAndRejectedRequestsPairNothing()
    {
        // The queue starts empty, and a pair line with a wrong code queues no request.
        Assert.Null(NativeMethods.NextEventJson());
        Phone("pair phone-1 wrong Intruso");
        Assert.Null(NativeMethods.NextEventJson());

        Phone($"pair phone-2 {Code()} Móvil");
        var request = PairingRequestEvent.Parse(NativeMethods.NextEventJson()!)!;
        // The last argument false rejects the request, so nothing is stored even though both
        // permissions are true.
        NativeMethods.MightyAnswerPairing(request.DeviceKey, true, true, false);

        Assert.Empty(Status().Devices);
    }

    [Fact]
    public void PairedDevicesAndTheHostNameSurviveARestart()
    {
        Pair("phone-1", "Uno");
        NativeMethods.SetHostName("Portátil de Ana");
        // After a stop the status call returns null, and starting again on the same folder
        // restores devices and host name from it.
        NativeMethods.MightyStop();
        Assert.Null(NativeMethods.MightyStatusJson());

        NativeMethods.MightyStart(_dataDir);

        var status = Status();
        Assert.Equal("Portátil de Ana", status.HostName);
        Assert.Equal(["phone-1"], status.Devices.Select(device => device.Id));
    }

    [Fact]
    public void DevicePageSwitchesDisconnectAndRevoke()
    {
        Pair("phone-1", "Uno");
        Pair("phone-2", "Dos");

        // Screen and clipboard are set together, files on their own.
        NativeMethods.SetPermissions("phone-1", false, true);
        NativeMethods.SetFilesPermission("phone-1", true);
        var one = Status().Devices.Single(device => device.Id == "phone-1");
        Assert.Equal((false, true, true), (one.AllowScreen, one.AllowClipboard, one.AllowFiles));

        NativeMethods.Disconnect("phone-1");
        Assert.Equal(["Dos"], Status().ConnectedNames);
        // Without an id every phone is dropped; dropped phones stay paired, as the device list
        // after the revoke shows.
        NativeMethods.Disconnect();
        Assert.Empty(Status().Connected);

        NativeMethods.Revoke("phone-2");
        Assert.Equal(["phone-1"], Status().Devices.Select(device => device.Id));
    }

    [Fact]
    public void PauseRefusesPhonesAndResumeLetsThemView()
    {
        Pair("phone-1", "Uno");

        // While paused a connect line leaves the phone unconnected.
        NativeMethods.SetPaused(true);
        Phone("connect phone-1");
        var paused = Status();
        Assert.True(paused.Paused);
        Assert.Empty(paused.Connected);

        NativeMethods.SetPaused(false);
        Phone("connect phone-1");
        // A phone must connect before a view line marks it as viewing.
        Phone("view phone-1");
        Assert.True(Status().IsViewing("phone-1"));
    }

    [Fact]
    public void InputFromAConnectedPhoneCountsAsRejected()
    {
        Pair("phone-1", "Uno");
        Phone("input phone-1");
        // The second phone was never paired or connected, so only the first one's input is
        // counted, giving 1.
        Phone("input phone-2");

        Assert.Equal(1ul, NativeMethods.RejectedEvents());
    }

    [Fact]
    public void TailscaleSignInNeedsALoginThenRunsUntilSignOut()
    {
        // Sign-in completes in the background, so the test waits before reading the login state
        // and URL.
        NativeMethods.TailscaleSignIn();
        Thread.Sleep(1100);
        var login = Status().Tailscale!;
        Assert.Equal("needs_login", login.State);
        Assert.StartsWith("https://", login.AuthUrl);

        // An account line finishes the login; tailnet and DNS name follow from the account's
        // domain and the host name.
        Phone("tailscale ana@example.com");
        var status = Status();
        var running = status.Tailscale!;
        Assert.Equal(("running", "ana@example.com", "example.com", $"{status.HostName}.example.com", null),
            (running.State, running.Account, running.Tailnet, running.DnsName, running.AuthUrl));
        Assert.Matches(@"^100\.\d+\.\d+\.\d+$", running.Ipv4);

        NativeMethods.TailscaleSignOut();
        // After sign-out only availability and state are filled.
        Assert.Equal(new TailscaleEntry(true, "signed_out", null!, null!, null!, null!, null!, null!), Status().Tailscale);
    }

    public void Dispose()
    {
        NativeMethods.MightyStop();
        Directory.Delete(_dataDir, true);
    }
}
