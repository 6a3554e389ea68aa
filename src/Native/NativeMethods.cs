/*
 * Wraps the exports of the mighty_native library in managed methods, turning each string into
 * UTF-8 bytes passed with an explicit length and each bool into 1 or 0. Calls that return JSON
 * first ask for the size with an empty buffer, then fill a buffer of that size, either once
 * (events) or in a short retry loop (status and pairing). The class also holds Windows helpers:
 * the per-user data folder path, an icon loaded from beside the executable, and the per-user Run
 * registry value that launches the program at sign-in.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Mighty.Native;

internal static class NativeMethods
{
    /// <summary>
    /// The runtime resolves this bare name with its usual native library search, so on Windows it
    /// loads mighty_native.dll.
    /// </summary>
    private const string Lib = "mighty_native";

    /// <summary>
    /// Every import uses StdCall, and strings cross the boundary as byte arrays plus a separate
    /// length, since the arrays carry no terminator.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern int mighty_start(byte[] dataDir, int dataDirLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_stop();

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern int mighty_pairing_json(byte[] buffer, int cap, out int outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern int mighty_status_json(byte[] buffer, int cap, out int outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern int mighty_answer_pairing(byte[] deviceKey, int deviceKeyLen,
        int allowScreen, int allowClipboard, int accept);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_paused(int paused);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_host_name(byte[] name, int nameLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_permissions(byte[] deviceKey, int deviceKeyLen,
        int allowScreen, int allowClipboard);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_files_permission(byte[] deviceKey, int deviceKeyLen,
        int allow);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_revoke(byte[] deviceKey, int deviceKeyLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_disconnect(byte[] deviceKey, int deviceKeyLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern ulong mighty_rejected_events();

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_free(nint buffer);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern int mighty_next_event_json(byte[] buffer, int cap, out int outLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_require_approval(int required);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_voice_enabled(int enabled);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_start_updates(byte[] version, int versionLen);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_check_for_updates();

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_auto_update(int enabled);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_set_allow_remote(int enabled);

    /// <summary>
    /// Booleans are sent as 1 for true and 0 for false, the same as in every other flag setter
    /// here.
    /// </summary>
    public static void SetAllowRemote(bool enabled) => mighty_set_allow_remote(enabled ? 1 : 0);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_tailscale_sign_in();

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_tailscale_sign_out();

    public static void TailscaleSignIn() => mighty_tailscale_sign_in();

    public static void TailscaleSignOut() => mighty_tailscale_sign_out();

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    private static extern void mighty_download_update();

    public static void StartUpdates(string version)
    {
        byte[] v = AsUtf8(version);
        mighty_start_updates(v, v.Length);
    }

    public static void CheckForUpdates() => mighty_check_for_updates();

    public static void DownloadUpdate() => mighty_download_update();

    public static void SetAutoUpdate(bool enabled) => mighty_set_auto_update(enabled ? 1 : 0);

    /// <summary>
    /// The native result code is returned unchanged, so callers must interpret its meaning
    /// themselves.
    /// </summary>
    public static int MightyStart(string dataDir)
    {
        byte[] d = AsUtf8(dataDir);
        return mighty_start(d, d.Length);
    }

    public static void MightyStop() => mighty_stop();

    /// <summary>Answers the pending pairing request for <paramref name="deviceKey"/>.</summary>
    public static int MightyAnswerPairing(string deviceKey, bool allowScreen, bool allowClipboard, bool accept)
    {
        byte[] k = AsUtf8(deviceKey);
        return mighty_answer_pairing(k, k.Length, allowScreen ? 1 : 0, allowClipboard ? 1 : 0, accept ? 1 : 0);
    }

    public static void SetPaused(bool paused) => mighty_set_paused(paused ? 1 : 0);

    public static void SetHostName(string name)
    {
        byte[] n = AsUtf8(name);
        mighty_set_host_name(n, n.Length);
    }

    public static void SetPermissions(string id, bool allowScreen, bool allowClipboard)
    {
        byte[] k = AsUtf8(id);
        mighty_set_permissions(k, k.Length, allowScreen ? 1 : 0, allowClipboard ? 1 : 0);
    }

    public static void SetFilesPermission(string id, bool allow)
    {
        byte[] k = AsUtf8(id);
        mighty_set_files_permission(k, k.Length, allow ? 1 : 0);
    }

    public static void Revoke(string id)
    {
        byte[] k = AsUtf8(id);
        mighty_revoke(k, k.Length);
    }

    /// <summary>
    /// Both a null id and an empty string reach the native side as an empty array with length 0.
    /// </summary>
    public static void Disconnect(string? id = null)
    {
        byte[] k = AsUtf8(id ?? "");
        mighty_disconnect(k, id == null ? 0 : k.Length);
    }

    public static ulong RejectedEvents() => mighty_rejected_events();

    public static void SetRequireApproval(bool required) => mighty_set_require_approval(required ? 1 : 0);

    public static void SetVoiceEnabled(bool enabled) => mighty_set_voice_enabled(enabled ? 1 : 0);

    /// <summary>Pops the next event as JSON, or <c>null</c> when none are pending.</summary>
    public static string? NextEventJson()
    {
        // The first call probes with a zero-capacity buffer. Only a result of -1 means an event is
        // waiting, with its byte size in needed. Any other code is treated as nothing pending.
        if (mighty_next_event_json(Array.Empty<byte>(), 0, out int needed) != -1)
        {
            return null;
        }

        // Example: if the probe reports needed = 120, a 120-byte buffer is allocated and the
        // second call should fill it. Any non-zero result from that call discards the event text
        // and returns null.
        var buffer = new byte[needed];
        int result = mighty_next_event_json(buffer, buffer.Length, out int len);
        return result == 0 ? Encoding.UTF8.GetString(buffer, 0, len) : null;
    }

    /// <summary>
    /// This delegate matches mighty_status_json and mighty_pairing_json, so AskJson can run one
    /// size-and-retry loop for both.
    /// </summary>
    private delegate int JsonCall(byte[] buffer, int cap, out int len);

    public static string? MightyStatusJson() => AskJson(mighty_status_json);

    public static string? MightyPairingJson() => AskJson(mighty_pairing_json);

    private static string? AskJson(JsonCall call)
    {
        int cap = 0;
        // A positive result is an error and ends the call. A zero or negative result still
        // continues to the loop, using the size reported in cap.
        int rc = call(Array.Empty<byte>(), 0, out cap);
        if (rc > 0)
        {
            return null;
        }

        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Math.Max guards against a negative reported size, which would otherwise make the
            // array allocation throw.
            var buffer = new byte[Math.Max(cap, 0)];
            rc = call(buffer, buffer.Length, out int len);
            if (rc == 0)
            {
                return Encoding.UTF8.GetString(buffer, 0, len);
            }

            if (rc > 0)
            {
                return null;
            }

            // A negative result means the buffer was too small, and len carries the size now
            // needed. Example: the probe reports 300, the data grows to 320 before the fill, the
            // fill fails with len = 320, and the next attempt allocates 320 bytes. After three
            // failed attempts the method gives up and returns null.
            cap = len; // retry with the new size
        }

        return null;
    }

    /// <summary>
    /// The path points to a mighty folder under the roaming application data directory. This method
    /// does not create it.
    /// </summary>
    public static string DataDir() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mighty");

    /// <summary>Loads <c>icon.ico</c> from beside the executable, or null if it's missing.</summary>
    public static System.Drawing.Icon? LoadDefaultIcon()
    {
        // AppContext.BaseDirectory is the application's base directory, so the lookup does not
        // depend on the current working directory.
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, "icon.ico");
        return System.IO.File.Exists(path) ? new System.Drawing.Icon(path) : null;
    }

    /// <summary>
    /// Windows runs each value under this HKCU key when the current user signs in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool AutoStartEnabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // Only the presence of the value is checked, not what it contains. A missing key gives
        // null and therefore false.
        return key?.GetValue("mighty") != null;
    }

    public static void SetAutoStart(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // The path is wrapped in quotes so that a path containing spaces is read as a single
            // command.
            key?.SetValue("mighty", $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // Passing false for throwOnMissingValue makes disabling a no-op when the value is
            // already absent.
            key?.DeleteValue("mighty", false);
        }
    }

    private static byte[] AsUtf8(string text) => Encoding.UTF8.GetBytes(text);
}
