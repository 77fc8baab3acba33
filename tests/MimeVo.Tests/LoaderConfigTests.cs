/*
 * Checks how a --checkonly run rewrites LoaderConfig.ini so that ClientFolder in [Loader] names
 * the client's Env_DX9 or Env_DX8 folder. The key is replaced where it is, or added to the
 * section, or the section is added at the end. Other lines, other sections and the line endings
 * stay as they are. The first content is kept in LoaderConfig.ini.orig-launcher, and later runs
 * leave that backup unchanged.
 */
using Xunit;

namespace MimeVo.Tests;

public class LoaderConfigTests
{
    [Fact]
    public void ClientFolderIsSetAndTheRestStaysWithAOneTimeBackup()
    {
        var c = new ClientFolder();
        // Has a comment line, a value with a trailing comment, and a ClientFolder key in [Other]
        // that must stay.
        string before = "; loader\r\n[Loader]\r\nClientFolder = C:\\Old\\Env_DX9 ; old\r\nHook=CoHook.dll\r\n\r\n[Other]\r\nClientFolder=keep\r\n";
        c.Write("LoaderConfig.ini", before);
        Assert.Equal(0, c.Run("--checkonly").Exit);
        // Only the [Loader] line changes, and its trailing "; old" comment is dropped with the old
        // value.
        Assert.Equal(before.Replace("ClientFolder = C:\\Old\\Env_DX9 ; old", "ClientFolder=" + c["Env_DX9"]), c.Read("LoaderConfig.ini"));
        Assert.Equal(before, c.Read("LoaderConfig.ini.orig-launcher"));

        // A second run on changed content repairs it again, but the backup must still hold the
        // first content.
        c.Write("LoaderConfig.ini", "[Loader]\r\nClientFolder=D:\\Moved\r\n");
        c.Run("--checkonly");
        Assert.Equal("[Loader]\r\nClientFolder=" + c["Env_DX9"] + "\r\n", c.Read("LoaderConfig.ini"));
        Assert.Equal(before, c.Read("LoaderConfig.ini.orig-launcher"));
    }

    [Theory]
    [InlineData("[Loader]\r\nHook=1\r\n", "[Loader]\r\nClientFolder={DIR}/Env_DX9\r\nHook=1\r\n")]
    [InlineData("[Game]\r\nA=1\r\n", "[Game]\r\nA=1\r\n[Loader]\r\nClientFolder={DIR}/Env_DX9\r\n")]
    [InlineData("[Loader]\r\nClientFolder=C:\\Other\\Env_DX8\r\n", "[Loader]\r\nClientFolder={DIR}/Env_DX8\r\n")]
    public void MissingKeyOrSectionIsAddedAndAnEnvDx8FolderIsKept(string before, string after)
    {
        var c = new ClientFolder();
        // Env_DX8 with a 100000-byte Conquer.exe exists in every case, yet only the third case,
        // whose old value ends in Env_DX8, keeps it.
        Directory.CreateDirectory(c["Env_DX8"]);
        File.WriteAllBytes(c["Env_DX8/Conquer.exe"], new byte[100000]);
        c.Write("LoaderConfig.ini", before);
        Assert.Equal(0, c.Run("--checkonly").Exit);
        // The expected paths use "/" as the folder's separator.
        Assert.Equal(after.Replace("{DIR}", c.Dir), c.Read("LoaderConfig.ini"));
    }

    [Fact]
    public void FolderNameOutsideTheAnsiCodePageWarnsAndStillRepairs()
    {
        var c = new ClientFolder("客户端");
        var (exit, output) = c.Run("--checkonly");
        Assert.Equal(0, exit);
        Assert.Contains("characters the game loader cannot read", output);
        // The three characters of the folder name come out as "???", and the line is still
        // written.
        Assert.Matches(@"^\[Loader\]\r\nClientFolder=/.*/\?\?\?/Env_DX9\r\n$", c.Read("LoaderConfig.ini"));
    }
}
