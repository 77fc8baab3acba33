/*
 * Checks how MimeVo.exe deals with game files missing from the client folder. It may run the
 * updater against a DALLALIO_UPDATE_SOURCE folder made by Source, and the test then reads what the
 * updater logged, whether the files came back, the exit code, and the text explaining the failure
 * when they did not. The update source holds only one file, so the updater log shows exactly what
 * was copied.
 */
using Xunit;

namespace MimeVo.Tests;

// --checkonly throughout, so the launcher's texts come on its output instead of in a message box.
public class RestoreTests
{
    /// <summary>
    /// The file holds "hook", so a copy of it is 4 bytes.
    /// </summary>
    static string Source(string file)
    {
        string dir = Path.Combine(Path.GetTempPath(), "mimevo-" + Guid.NewGuid().ToString("N"), "source");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), "hook");
        return dir;
    }

    [Fact]
    public void AMissingFileIsPutBackByTheUpdater()
    {
        var c = new ClientFolder();
        File.Delete(c["CoHook.dll"]);
        // With --checkonly the updater must run with --no-launch, as the last assert shows.
        var (exit, output) = c.Launch(Source("CoHook.dll"), "--checkonly").Wait();
        Assert.Equal(0, exit);
        Assert.Contains("folder checks: OK", output);
        Assert.Equal("hook", c.Read("CoHook.dll"));
        // One line, since the source holds only the one file.
        Assert.Equal("updated CoHook.dll (4 bytes)\r\n", c.Read("DallaLioUpdater.log"));
        Assert.Contains("restore: OK", c.Read("MimeVo.log"));
        Assert.False(File.Exists(c["CoLoader.log"]));   // --no-launch
    }

    [Fact]
    public void NoUpdateSourceSaysTheServerCouldNotBeReached()
    {
        var c = new ClientFolder();
        File.Delete(c["CoHook.dll"]);
        // With no source the updater logs "no update source reachable", and the launcher reports
        // exit 3.
        var (exit, output) = c.Run("--checkonly");
        Assert.Equal(3, exit);
        Assert.Contains("the update server could not be reached", output);
    }

    [Fact]
    public void AFileRemovedAgainAfterTheRestoreIsReported()
    {
        var c = new ClientFolder();
        File.Delete(c["CoHook.dll"]);
        var run = c.Launch(Source("CoHook.dll"), "--checkonly");
        // Returns once the updater has copied the file back.
        c.WaitFor("CoHook.dll");
        File.Delete(c["CoHook.dll"]);   // as a security program does, while the launcher waits its 8 s
        var (exit, output) = run.Wait();
        Assert.Equal(3, exit);
        Assert.Contains("downloaded these game files again, but they were removed again", output);
    }

    [Fact]
    public void OnlyLoaderConfigMissingRunsNoUpdater()
    {
        var c = new ClientFolder();
        File.Delete(c["LoaderConfig.ini"]);
        // The source does hold the file, yet the updater is expected never to run.
        var (exit, output) = c.Launch(Source("LoaderConfig.ini"), "--checkonly").Wait();
        Assert.Equal(3, exit);
        Assert.Contains("cannot start: these files are missing", output);
        Assert.Contains("  - LoaderConfig.ini", output);
        Assert.False(File.Exists(c["DallaLioUpdater.log"]));
    }
}
