// Stand-in for DallaLioUpdater.exe, the game client's updater. The game's update server is not
// rebuilt: the folder named by DALLALIO_UPDATE_SOURCE stands in for it. Every file under it that is
// missing from the client folder or differs from it is copied there, and DallaLioUpdater.log says
// what happened. Then, unless --no-launch is given, CoLoader.exe is started from the client folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MimeVo.Stubs
{
    internal static class DallaLioUpdater
    {
        private static int Main(string[] args)
        {
            string client = Environment.CurrentDirectory;
            bool noLaunch = false;
            // Other arguments (from the launcher's LaunchArgs) are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--client" && i + 1 < args.Length) client = Path.GetFullPath(args[++i]);
                else if (args[i] == "--no-launch") noLaunch = true;
            }
            string log = Path.Combine(client, "DallaLioUpdater.log");
            string source = Environment.GetEnvironmentVariable("DALLALIO_UPDATE_SOURCE");
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
                File.AppendAllText(log, "no update source reachable\r\n");
            else
            {
                try
                {
                    source = Path.GetFullPath(source).TrimEnd('/', '\\');
                    foreach (string from in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string rel = from.Substring(source.Length + 1);
                        string to = Path.Combine(client, rel);
                        if (File.Exists(to) && File.ReadAllBytes(to).SequenceEqual(File.ReadAllBytes(from))) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(from, to, true);
                        File.AppendAllText(log, "updated " + rel.Replace('/', '\\') + " (" + new FileInfo(to).Length + " bytes)\r\n");
                    }
                }
                catch (Exception ex) { File.AppendAllText(log, "UPDATE FAILED: " + ex.Message + "\r\n"); }
            }
            if (!noLaunch)
                Process.Start(new ProcessStartInfo(Path.Combine(client, "CoLoader.exe")) { WorkingDirectory = client, UseShellExecute = false });
            return 0;
        }
    }
}
