// Stand-in for CoLoader.exe, the game client's loader that starts the game. The real loader and
// the game are not rebuilt: this one only appends a line with its arguments to CoLoader.log in its
// working folder, which is how a run shows that the game was started.
using System;
using System.IO;

namespace MimeVo.Stubs
{
    internal static class CoLoader
    {
        private static int Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "CoLoader.log"), string.Join(" ", args) + "\r\n");
            return 0;
        }
    }
}
