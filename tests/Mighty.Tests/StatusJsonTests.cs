/*
 * Checks StatusJson.Parse and PairingRequestEvent.Parse against hand-written JSON. A full report
 * must map each snake_case field onto its typed record. The other cases pin down tolerance:
 * absent, null or non-object optional sections read as null, non-array lists as empty, a
 * non-string port mapping as null, and fields missing from older hosts as false or zero.
 */
using Xunit;

namespace Mighty.Tests;

public class StatusJsonTests
{
    /// <summary>
    /// Fills every section once so one test can compare each record as a whole.
    /// </summary>
    private const string Report = """
        {"version":1,"host_name":"Portátil","port":52700,"fingerprint":"AB:CD","paused":false,
         "connected":[{"id":"p1","name":"Móvil de Ana","viewing":true},{"id":"p2","name":"Tableta","viewing":false}],
         "devices":[{"id":"p1","name":"Móvil de Ana","allow_screen":true,"allow_clipboard":false,"allow_files":true,
                     "last_seen":1700000000,"paired_at":1600000000,"account_devices":2}],
         "pairing":{"code":"123456","url":"mighty://pc:52700/pair?code=123456"},
         "voice":{"enabled":true,"state":"downloading","progress":0.5,"summary":"Descargando"},
         "update":{"state":"ready","version":"1.2.0","progress":1,"file":"C:\\r\\Mighty-1.2.0.zip","error":null,"auto":true,"install_now":true},
         "remote":{"enabled":true,"state":"online","port_mapping":"UPnP"},
         "tailscale":{"available":true,"state":"running","auth_url":null,"tailnet":"ana.ts.net","account":"ana",
                      "ipv4":"100.64.0.1","dns_name":"pc.ana.ts.net","error":null}}
        """;

    [Fact]
    public void ReportReadsAsTheStatusPageTrayPanelAndDevicePageShowIt()
    {
        var status = StatusJson.Parse(Report);

        Assert.Equal(("Portátil", (ushort)52700, "AB:CD", false), (status.HostName, status.Port, status.Fingerprint, status.Paused));
        Assert.Equal(["Móvil de Ana", "Tableta"], status.ConnectedNames);
        Assert.True(status.IsViewing("p1"));
        Assert.False(status.IsViewing("p2"));
        // allow_files and account_devices land in the eighth and ninth positions of the record.
        Assert.Equal(new DeviceEntry("p1", "Móvil de Ana", true, false, null!, 1700000000, 1600000000, true, 2), status.Devices.Single());
        Assert.Equal(("123456", "mighty://pc:52700/pair?code=123456"), (status.Pairing!.Name, status.Pairing.Url));
        Assert.Equal(new VoiceEntry(true, "downloading", 0.5, "Descargando"), status.Voice);
        // The escaped backslashes in the JSON path read back as single ones, and the integer
        // progress 1 compares equal to 1.
        Assert.Equal(new UpdateEntry("ready", "1.2.0", 1, @"C:\r\Mighty-1.2.0.zip", null!, true, true), status.Update);
        Assert.Equal(new RemoteEntry(true, "online", "UPnP"), status.Remote);
        Assert.Equal(new TailscaleEntry(true, "running", null!, "ana.ts.net", "ana", "100.64.0.1", "pc.ana.ts.net", null!), status.Tailscale);
    }

    [Fact]
    public void MissingOrNullOptionalObjectsAreNull()
    {
        // voice is a string here, not an object, so it reads as null just like the null pairing
        // and the absent sections.
        var status = StatusJson.Parse("""
            {"version":1,"host_name":"pc","port":1,"fingerprint":"","paused":true,"connected":[],"devices":[],
             "pairing":null,"voice":"off"}
            """);

        Assert.Null(status.Pairing);
        Assert.Null(status.Voice);
        Assert.Null(status.Update);
        Assert.Null(status.Remote);
        Assert.Null(status.Tailscale);
    }

    [Fact]
    public void OldHostsWithoutViewingLastSeenOrFilesReadAsOff()
    {
        // Neither connected entries nor devices carry the newer fields, which read as false and
        // zero.
        var status = StatusJson.Parse("""
            {"version":1,"host_name":"pc","port":1,"fingerprint":"","paused":false,
             "connected":[{"id":"p1","name":"Uno"}],
             "devices":[{"id":"p1","name":"Uno","allow_screen":true,"allow_clipboard":true}]}
            """);

        Assert.False(status.IsViewing("p1"));
        var device = status.Devices.Single();
        Assert.Equal((0ul, 0ul, false, 0), (device.LastSeen, device.PairedAt, device.AllowFiles, device.AccountDevices));
    }

    [Fact]
    public void PortMappingThatIsNotAStringIsNull()
    {
        var status = StatusJson.Parse("""
            {"version":1,"host_name":"pc","port":1,"fingerprint":"","paused":false,"connected":[],"devices":[],
             "remote":{"enabled":true,"state":"online","port_mapping":8080}}
            """);

        // Only the mapping is dropped; enabled and state still read.
        Assert.Equal(new RemoteEntry(true, "online", null!), status.Remote);
    }

    [Fact]
    public void ListsThatAreNotArraysAreEmpty()
    {
        // A null list and an object where a list belongs both read as empty.
        var status = StatusJson.Parse("""
            {"version":1,"host_name":"pc","port":1,"fingerprint":"","paused":false,"connected":null,"devices":{}}
            """);

        Assert.Empty(status.Connected);
        Assert.Empty(status.Devices);
    }

    [Fact]
    public void OtherMessagesAreNoPairingRequestAndAMessageWithoutTThrows()
    {
        // Messages of another type give null, while a message with no t key at all throws.
        Assert.Null(PairingRequestEvent.Parse("""{"t":"connected","device_key":"k1"}"""));
        Assert.Throws<KeyNotFoundException>(() => PairingRequestEvent.Parse("""{"device_key":"k1","device_name":"Móvil"}"""));
    }
}
