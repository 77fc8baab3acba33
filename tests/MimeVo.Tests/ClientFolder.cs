/*
 * Gives each test its own client folder under a fresh temp directory, laid out by running
 * stubs/client.sh with bash, and runs MimeVo.exe there under mono. Start sets the environment for
 * every run: MONO_IOMAP=all, LANG=C, no LC_ALL, and DALLALIO_UPDATE_SOURCE only when a source is
 * passed, so a value inherited from the test runner never reaches the updater. Proc begins reading
 * standard output as soon as it is built, and Wait returns the exit code and that text, killing
 * the process after 60 s.
 */
using System.Diagnostics;
using Xunit;

namespace MimeVo.Tests;

// A fresh client folder laid by stubs/client.sh, and MimeVo.exe run in it with mono as a player starts it.
public sealed class ClientFolder
{
    /// <summary>
    /// Found once per test run, when the type is first used.
    /// </summary>
    static readonly string Root = FindRoot();
    public readonly string Dir;

    public ClientFolder(string name = "client")
    {
        // The GUID folder keeps each test apart, and the last part is the given name, so a test
        // can name the client folder "Client.zip" or use characters outside the ANSI code page.
        Dir = Path.Combine(Path.GetTempPath(), "mimevo-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Dir);
        // A non-zero exit from client.sh fails the test before MimeVo.exe is ever run.
        Assert.Equal(0, Start("bash", Dir, null, Path.Combine(Root, "stubs", "client.sh"), Dir).Wait().Exit);
    }

    public string this[string rel] => Path.Combine(Dir, rel);
    public string Read(string rel) => File.ReadAllText(this[rel]);
    public void Write(string rel, string text) => File.WriteAllText(this[rel], text);

    /// <summary>
    /// No source is passed, so the updater sees no DALLALIO_UPDATE_SOURCE.
    /// </summary>
    public (int Exit, string Out) Run(params string[] args) => Launch(null, args).Wait();

    // DALLALIO_UPDATE_SOURCE is set only when source is given.
    public Proc Launch(string? source, params string[] args) =>
        Start("mono", Dir, source, new[] { this["MimeVo.exe"] }.Concat(args).ToArray());

    // Waits up to 20 s for a file that a started program writes.
    public string WaitFor(string rel)
    {
        // 200 polls of 100 ms give 20 s; if the file never appears, Read throws and the test
        // fails.
        for (int i = 0; i < 200 && !File.Exists(this[rel]); i++) Thread.Sleep(100);
        // A file can exist before its writer has finished, so the extra pause lets the text land
        // before it is read.
        Thread.Sleep(200);
        return Read(rel);
    }

    static Proc Start(string exe, string cwd, string? source, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = cwd, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Lets mono resolve Windows-style paths, with backslashes and any letter case, in the
        // folder.
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["LANG"] = "C";
        // LC_ALL would override LANG, so it is removed for LANG=C to take effect.
        psi.Environment.Remove("LC_ALL");
        // Removed first so that only an explicit source is ever seen.
        psi.Environment.Remove("DALLALIO_UPDATE_SOURCE");
        if (source != null) psi.Environment["DALLALIO_UPDATE_SOURCE"] = source;
        return new Proc(Process.Start(psi)!);
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "client.sh"))) d = d.Parent!;
        return d.FullName;
    }
}

/// <summary>
/// Wraps a started process whose output is read while it runs.
/// </summary>
public sealed class Proc(Process p)
{
    /// <summary>
    /// Reading starts at once, so a child that fills the pipe cannot block before Wait is called.
    /// </summary>
    readonly Task<string> output = p.StandardOutput.ReadToEndAsync();

    public (int Exit, string Out) Wait()
    {
        // Kill(true) ends the whole process tree, and Assert.Fail then throws, so Result is never
        // read for a killed run.
        if (!p.WaitForExit(60000)) { p.Kill(true); Assert.Fail("no exit within 60 s"); }
        return (p.ExitCode, output.Result);
    }
}
