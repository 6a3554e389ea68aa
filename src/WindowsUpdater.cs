using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace Mighty;

/// <summary>
/// Swaps the install folder for a downloaded release and restarts
/// Mighty.
/// </summary>
internal static class WindowsUpdater
{
    /// <summary>
    /// Must match the literal '--updated' that the script passes on every relaunch.
    /// </summary>
    public const string RelaunchArgument = "--updated";

    public static string AppVersion
    {
        get
        {
            // Drops build metadata after '+', e.g. "1.4.2+abc123" becomes "1.4.2"; the script
            // splits ProductVersion the same way.
            var v = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0];
            return v ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        }
    }

    /// <summary>
    /// Trimming the trailing separator makes GetDirectoryName return the parent and GetFileName the
    /// folder's own name, e.g. "C:\Apps\Mighty\" gives "C:\Apps" and "Mighty".
    /// </summary>
    private static string InstallDir =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Why this folder cannot be swapped, or null when it can be.
    /// Only a real write is honest about ACLs, so it writes one.
    /// </summary>
    public static string? CannotInstallReason()
    {
        try
        {
            // The probe goes in the parent folder because the script renames the install folder
            // and creates its siblings there.
            var probe = Path.Combine(Path.GetDirectoryName(InstallDir)!,
                $".mighty-write-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception)
        {
            return $"Mighty no puede escribir en {Path.GetDirectoryName(InstallDir)}. Descarga la nueva versión desde la web.";
        }
    }

    /// <summary>
    /// Extracts the downloaded zip and hands off to a detached
    /// PowerShell that waits for this process to exit, swaps the
    /// folder and restarts Mighty. The script is a temp file: one
    /// quoted -Command would fight PowerShell's escaping of paths
    /// with spaces.
    /// </summary>
    public static void Start(string zip)
    {
        if (CannotInstallReason() is { } reason)
            throw new InvalidOperationException(reason);

        var staged = Path.Combine(Path.GetDirectoryName(InstallDir)!,
            Path.GetFileName(InstallDir) + ".update");
        // A leftover folder from an earlier attempt is removed first, since ExtractToDirectory
        // throws when a file already exists.
        if (Directory.Exists(staged))
            Directory.Delete(staged, recursive: true);
        ZipFile.ExtractToDirectory(zip, staged);

        // Releases carry the folder at their root; some zips carry it
        // inside one more level of folder.
        var payload = File.Exists(Path.Combine(staged, "Mighty.exe"))
            ? staged
            : Directory.GetDirectories(staged) is [var inner]
              && File.Exists(Path.Combine(inner, "Mighty.exe"))
                ? inner
                : "";
        // Both files must be present; otherwise the staged folder is deleted so no partial release
        // stays beside the install.
        if (payload.Length == 0 || !File.Exists(Path.Combine(payload, "mighty_native.dll")))
        {
            Directory.Delete(staged, recursive: true);
            throw new InvalidOperationException("La actualización no contiene Mighty.");
        }

        var script = Path.Combine(Path.GetTempPath(), $"mighty-update-{Environment.ProcessId}.ps1");
        File.WriteAllText(script, """
param([int]$ProcessId, [string]$Dir, [string]$New, [string]$Staged)
$ErrorActionPreference = 'Stop'
Wait-Process -Id $ProcessId -Timeout 60 -ErrorAction SilentlyContinue
$old = "$Dir.old"
if (Test-Path $old) { Remove-Item $old -Recurse -Force }
# A file still held open (antivirus, Explorer) makes the move fail
# for a moment; retry before giving up and restarting the old one.
for ($i = 0; $i -lt 20; $i++) {
    try { Move-Item $Dir $old; break } catch { Start-Sleep -Milliseconds 500 }
}
if (Test-Path $Dir) { Start-Process (Join-Path $Dir 'Mighty.exe') -ArgumentList '--updated'; exit 1 }
try {
    Move-Item $New $Dir
} catch {
    Move-Item $old $Dir
    Start-Process (Join-Path $Dir 'Mighty.exe') -ArgumentList '--updated'
    exit 1
}
if ($Staged -ne $New -and (Test-Path $Staged)) { Remove-Item $Staged -Recurse -Force }
# Settings › Apps shows the version the installer wrote (AppId in
# package/mighty.iss).
$entry = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\{0615101F-B697-4530-A841-1E27756069B6}_is1'
if (Test-Path $entry) {
    $version = (Get-Item (Join-Path $Dir 'Mighty.exe')).VersionInfo.ProductVersion.Split('+')[0]
    Set-ItemProperty $entry -Name DisplayVersion -Value $version -ErrorAction SilentlyContinue
}
Start-Process (Join-Path $Dir 'Mighty.exe') -ArgumentList '--updated'
Remove-Item $old -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item $PSCommandPath -Force -ErrorAction SilentlyContinue
""");

        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // ArgumentList quotes each item separately, so paths with spaces reach the script intact.
        foreach (var a in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
            "-File", script,
            "-ProcessId", Environment.ProcessId.ToString(),
            "-Dir", InstallDir,
            "-New", payload,
            "-Staged", staged,
        }) psi.ArgumentList.Add(a);
        // The script waits at most 60 seconds for this process to exit, so the caller should exit
        // soon after.
        Process.Start(psi);
    }
}
