// Stand-in for the game client (Conquer.exe), which is a host program and not rebuilt here. When
// started it appends to conquer-stub.log in its folder the arguments it got and the GameSettings.ini
// that the launch wrote, then exits.
using System;
using System.IO;

internal static class Conquer
{
    private static int Main(string[] args)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var settings = Path.Combine(dir, "GameSettings.ini");
        File.AppendAllText(Path.Combine(dir, "conquer-stub.log"),
            "args: " + string.Join(" ", args) + Environment.NewLine +
            (File.Exists(settings) ? File.ReadAllText(settings) : "(no GameSettings.ini)" + Environment.NewLine));
        return 0;
    }
}
