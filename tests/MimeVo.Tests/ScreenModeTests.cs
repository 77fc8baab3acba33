/*
 * Runs MimeVo.exe with a mode and --nolaunch and compares ini/GameSetup.Ini byte for byte. Keys in
 * [ScreenMode] are replaced where they stand and missing ones are added at the end of the section,
 * or the section is added at the end of the file. The first content is backed up once.
 */
using Xunit;

namespace MimeVo.Tests;

public class ScreenModeTests
{
    [Theory]
    [InlineData("[Game]\r\nScrWidth=5\r\n[ScreenMode]\r\nScrWidth = 800 ;x\r\n;ScrHeight=1\r\nFullScrType=0\r\n\r\n[Sound]\r\nOn=1\r\n",
                "[Game]\r\nScrWidth=5\r\n[ScreenMode]\r\nScrWidth=1024\r\n;ScrHeight=1\r\nFullScrType=1\r\nScrHeight=768\r\nScreenModeRecord=2\r\n\r\n[Sound]\r\nOn=1\r\n")]
    [InlineData("[Game]\nA=1\n", "[Game]\nA=1\n[ScreenMode]\nScrWidth=1024\nScrHeight=768\nFullScrType=1\nScreenModeRecord=2\n")]
    public void ModeIsWrittenIntoScreenModeWithAOneTimeBackup(string before, string after)
    {
        var c = new ClientFolder();
        c.Write("ini/GameSetup.Ini", before);
        // In the first case ScrWidth in [Game] and the commented ;ScrHeight stay, and the added
        // keys come before the blank line; the second case keeps "\n" endings.
        Assert.Equal(0, c.Run("--mode", "win1024", "--nolaunch").Exit);
        Assert.Equal(after, c.Read("ini/GameSetup.Ini"));
        // A second run with another mode must leave the backup as the first content.
        c.Run("--mode", "win1080", "--nolaunch");
        Assert.Equal(before, c.Read("ini/GameSetup.Ini.orig-launcher"));
    }

    [Fact]
    public void NoGameSetupIniIsLeftAlone()
    {
        var c = new ClientFolder();
        File.Delete(c["ini/GameSetup.Ini"]);
        Assert.Equal(0, c.Run("--mode", "win1024", "--nolaunch").Exit);
        Assert.False(File.Exists(c["ini/GameSetup.Ini"]));
        Assert.Contains("not touched", c.Read("MimeVo.log"));
    }
}
