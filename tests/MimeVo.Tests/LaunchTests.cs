/*
 * Runs MimeVo.exe with a mode given, so no picker is shown, and follows the chain of started
 * programs through the log files they append to. CoLoader.log holds the loader's arguments and
 * DallaLioUpdater.log shows whether the updater ran. MimeVo.log records the command line the
 * updater was started with.
 */
using Xunit;

namespace MimeVo.Tests;

public class LaunchTests
{
    [Fact]
    public void TheUpdaterIsStartedWithClientAndStartsTheLoader()
    {
        var c = new ClientFolder();
        Assert.Equal(0, c.Run("--mode", "win1080").Exit);
        // The loader is started by the updater, possibly after MimeVo.exe has exited, hence
        // WaitFor; a bare "\r\n" means it got no arguments.
        Assert.Equal("\r\n", c.WaitFor("CoLoader.log"));
        Assert.Contains("no update source reachable", c.Read("DallaLioUpdater.log"));
        // The updater is named by its full path and given --client with the folder in quotes.
        Assert.Contains("started " + c["DallaLioUpdater.exe"] + " --client \"" + c.Dir + "\"", c.Read("MimeVo.log"));
    }

    [Fact]
    public void AMissingTargetFallsBackToTheLoaderWithTheLaunchArgs()
    {
        var c = new ClientFolder();
        // When Launch names a file that does not exist, the test expects CoLoader.exe to be
        // started with LaunchArgs and no updater.
        c.Write("MimeVo.ini", "Launch=Missing.exe\r\nLaunchArgs=-w 1\r\n");
        Assert.Equal(0, c.Run("--mode", "win1080").Exit);
        Assert.Equal("-w 1\r\n", c.WaitFor("CoLoader.log"));
        Assert.False(File.Exists(c["DallaLioUpdater.log"]));
    }

    // The target is the loader stand-in under the updater's name, so CoLoader.log shows what the updater is given.
    [Theory]
    [InlineData("-w")]
    [InlineData("--client \"{DIR}\" -w")]
    public void ClientIsAddedForTheUpdaterOnlyOnce(string launchArgs)
    {
        var c = new ClientFolder();
        Directory.CreateDirectory(c["upd"]);
        File.Copy(c["CoLoader.exe"], c["upd/DallaLioUpdater.exe"]);
        // Launch uses a backslash and points to a subfolder; {DIR} is replaced by the client
        // folder.
        c.Write("MimeVo.ini", "Launch=upd\\DallaLioUpdater.exe\r\nLaunchArgs=" + launchArgs.Replace("{DIR}", c.Dir) + "\r\n");
        Assert.Equal(0, c.Run("--mode", "win1080").Exit);
        // Both cases must give the same arguments, so --client is added only when LaunchArgs lacks
        // it; the quotes are gone after argument parsing before CoLoader joins the arguments with
        // spaces.
        Assert.Equal("--client " + c.Dir + " -w\r\n", c.WaitFor("CoLoader.log"));
    }

    [Fact]
    public void NoLaunchStartsNothing()
    {
        var c = new ClientFolder();
        Assert.Equal(0, c.Run("--mode", "win1080", "--nolaunch").Exit);
        Assert.DoesNotContain("started ", c.Read("MimeVo.log"));
    }
}
