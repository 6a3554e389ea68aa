/*
 * Writes throwaway release zips of empty entries and checks that WindowsUpdater.Start refuses
 * those lacking the app or its native core, leaving no staging folder behind.
 */
using System.IO.Compression;
using Xunit;

namespace Mighty.Tests;

public class WindowsUpdaterTests : IDisposable
{
    private readonly string _zip = Path.Combine(Path.GetTempPath(), $"mighty-release-{Guid.NewGuid()}.zip");

    /// <summary>
    /// The staging folder sits beside the app folder, named after it plus .update, so C:\app\ gives
    /// C:\app.update.
    /// </summary>
    private static string Staged => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + ".update";

    private void Release(params string[] files)
    {
        using var zip = ZipFile.Open(_zip, ZipArchiveMode.Create);
        foreach (var file in files) zip.CreateEntry(file);
    }

    [Fact]
    public void ZipWithoutTheAppIsRefusedAndNothingStaysStaged()
    {
        Release("readme.txt");

        var error = Assert.Throws<InvalidOperationException>(() => WindowsUpdater.Start(_zip));

        Assert.Equal("La actualización no contiene Mighty.", error.Message);
        Assert.False(Directory.Exists(Staged));
    }

    [Fact]
    public void AppInAFolderWithoutTheNativeCoreIsRefused()
    {
        // The app is present inside a folder, but without the native core beside it.
        Release("Mighty/Mighty.exe");

        Assert.Throws<InvalidOperationException>(() => WindowsUpdater.Start(_zip));
        Assert.False(Directory.Exists(Staged));
    }

    public void Dispose() => File.Delete(_zip);
}
