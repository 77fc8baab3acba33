/*
 * Each run gets its mode from a switch or from MimeVo.ini and appends --nolaunch. The test then
 * reads the [ScreenMode] keys that were written into ini/GameSetup.Ini, or the settings file
 * MimeVo.ini saves again. In the cases, --mode wins, a bogus --mode falls back to the saved mode,
 * and --last or /LAST uses the saved mode even with AskEveryTime=1.
 */
using Xunit;

namespace MimeVo.Tests;

// Every run here gets its mode without the picker; a window would keep it from exiting in time.
public class SettingsTests
{
    [Theory]
    [InlineData("Mode=win1080\r\nAskEveryTime=0\r\n", "--mode win1024", "ScrWidth=1024\r\nScrHeight=768\r\nFullScrType=1\r\nScreenModeRecord=2")]
    [InlineData("Mode=win1024\r\nAskEveryTime=1\r\n", "--last", "ScrWidth=1024\r\nScrHeight=768\r\nFullScrType=1\r\nScreenModeRecord=2")]
    [InlineData("Mode=win1080\r\nAskEveryTime=0\r\n", "", "ScrWidth=1920\r\nScrHeight=1080\r\nFullScrType=1\r\nScreenModeRecord=2")]
    [InlineData("Mode=win1080\r\nAskEveryTime=0\r\n", "--mode bogus", "ScrWidth=1920\r\nScrHeight=1080\r\nFullScrType=1\r\nScreenModeRecord=2")]
    [InlineData("Mode=bogus\r\nAskEveryTime=1\r\n", "/LAST", "ScrWidth=1920\r\nScrHeight=1080\r\nFullScrType=1\r\nScreenModeRecord=4")]
    public void ModeComesFromTheSwitchThenTheSavedMode(string ini, string args, string screen)
    {
        var c = new ClientFolder();
        c.Write("MimeVo.ini", ini);
        // An empty args string gives just --nolaunch.
        Assert.Equal(0, c.Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append("--nolaunch").ToArray()).Exit);
        // The laid GameSetup.Ini ends up holding only [ScreenMode]; with a bogus saved mode and
        // /LAST the expected record is 4 instead of 2.
        Assert.Equal("[ScreenMode]\r\n" + screen + "\r\n", c.Read("ini/GameSetup.Ini"));
    }

    [Fact]
    public void SettingsAreReadAndSavedWithTheirFourKeys()
    {
        var c = new ClientFolder();
        // Comment lines, "=x", "Launch Args", Extra and the first Mode are all expected to vanish,
        // "AskEveryTime = 0" is read despite its spaces, the later Mode wins, and Launch=run.ps1
        // is not kept.
        c.Write("MimeVo.ini", "; mine\r\n# also\r\nMode=win1024\r\n=x\r\nLaunch Args=odd\r\nExtra=1\r\nAskEveryTime = 0\r\nLaunch=run.ps1\r\nLaunchArgs=-w Ünter\r\nMode=win1080\r\n");
        Assert.Equal(0, c.Run("--nolaunch").Exit);
        // Two header lines, then the four keys in a fixed order, with "\n" endings and the
        // non-ASCII LaunchArgs unchanged.
        Assert.Equal("; DallaLio launcher settings (written by MimeVo.exe)\n; Mode = full1080 | win1080 | win1024     AskEveryTime=0 -> start with Mode without showing the picker\n" +
                     "Mode=win1080\nAskEveryTime=0\nLaunch=DallaLioUpdater.exe\nLaunchArgs=-w Ünter\n", c.Read("MimeVo.ini"));
    }
}
