/*
 * Opens the mode picker with --nolaunch under a virtual X display and drives it with xdotool:
 * mouse clicks at fixed window coordinates and key presses. The test then checks which files the
 * choice wrote. Both tests share one class so that their windows are never open at the same time.
 */
using System.Diagnostics;
using Xunit;

namespace MimeVo.Tests;

// The picker window, under xvfb-run, driven with xdotool. One class, so that only one window is open at a time.
public class PickerTests
{
    static void XDo(string args)
    {
        // Each xdotool call must end within 30 s.
        using var p = Process.Start("xdotool", args);
        Assert.True(p.WaitForExit(30000), "xdotool " + args);
    }

    static string OpenPicker(ClientFolder c, out Proc run)
    {
        run = c.Launch(null, "--nolaunch");
        // --sync blocks until a visible window titled exactly DallaLio appears.
        using var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name ^DallaLio$") { RedirectStandardOutput = true })!;
        Assert.True(search.WaitForExit(30000), "no picker window");
        // Only the first window id is used.
        return search.StandardOutput.ReadToEnd().Split('\n')[0];
    }

    [Fact]
    public void PlayReturnsThePickedModeAndSavesTheAskBox()
    {
        var c = new ClientFolder();
        string win = OpenPicker(c, out var run);
        // The saved settings expected below show that these two clicks choose win1024 and clear
        // AskEveryTime.
        XDo($"mousemove --window {win} 100 190 click 1");
        XDo($"mousemove --window {win} 50 233 click 1");
        XDo($"windowfocus --sync {win} key Return");
        Assert.Equal(0, run.Wait().Exit);
        // MimeVo.ini is written with "\n" line endings, while GameSetup.Ini keeps "\r\n".
        Assert.Contains("Mode=win1024\nAskEveryTime=0\n", c.Read("MimeVo.ini"));
        Assert.Contains("ScrWidth=1024\r\nScrHeight=768\r\n", c.Read("ini/GameSetup.Ini"));
    }

    [Fact]
    public void EscapeCancelsAndWritesNothing()
    {
        var c = new ClientFolder();
        string win = OpenPicker(c, out var run);
        XDo($"windowfocus --sync {win} key Escape");
        Assert.Equal(0, run.Wait().Exit);
        Assert.Contains("cancelled by player", c.Read("MimeVo.log"));
        Assert.False(File.Exists(c["MimeVo.ini"]));
        // No backup means GameSetup.Ini was never touched before the cancel.
        Assert.False(File.Exists(c["ini/GameSetup.Ini.orig-launcher"]));
    }
}
