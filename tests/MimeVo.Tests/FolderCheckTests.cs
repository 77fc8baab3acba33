/*
 * Runs MimeVo.exe with --checkonly on a laid client folder and checks its report: exit 0 with
 * "folder checks: OK" when the folder is complete, or exit 3 with each missing file listed on its
 * own indented line.
 */
using Xunit;

namespace MimeVo.Tests;

public class FolderCheckTests
{
    [Fact]
    public void LaidFolderPasses()
    {
        var c = new ClientFolder();
        var (exit, output) = c.Run("--checkonly");
        Assert.Equal(0, exit);
        Assert.Contains("folder checks: OK", output);
    }

    [Fact]
    public void MissingFilesAndAShortConquerExeAreNamed()
    {
        var c = new ClientFolder();
        // DallaLioUpdater.exe is deleted too but is left out of the expected list below.
        foreach (var f in new[] { "DallaLioUpdater.exe", "CoLoader.exe", "CoHook.dll", "LoaderConfig.ini" }) File.Delete(c[f]);
        // A Conquer.exe of 99999 bytes is expected to be reported as missing, while
        // LoaderConfigTests gives a 100000-byte one that is accepted.
        File.WriteAllBytes(c["Env_DX9/Conquer.exe"], new byte[99999]);
        var (exit, output) = c.Run("--checkonly");
        Assert.Equal(3, exit);
        Assert.Contains("folder checks: FILES MISSING", output);
        foreach (var f in new[] { "CoLoader.exe", "CoHook.dll", "LoaderConfig.ini", "Env_DX9\\Conquer.exe" }) Assert.Contains("  - " + f, output);
        Assert.Contains("a security program removed them", output);
    }

    [Fact]
    public void FolderInsideAZipGetsTheExtractHintAndNoRestore()
    {
        // The folder path then contains "Client.zip".
        var c = new ClientFolder("Client.zip");
        File.Delete(c["CoHook.dll"]);
        var (exit, output) = c.Run("--checkonly");
        Assert.Equal(3, exit);
        Assert.Contains("started from INSIDE the zip file", output);
        // No updater log means no restore was tried.
        Assert.False(File.Exists(c["DallaLioUpdater.log"]));
    }
}
