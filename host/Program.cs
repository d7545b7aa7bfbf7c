// The start of the program: does what BepInEx and the game do for the plug-in, then reads what the player types.
using System;

namespace DeepWatersHost;

public static class Program
{
    public static int Main(string[] args)
    {
        var session = GameSession.Start(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
        string? line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit") break;
            session.Execute(line);
        }
        return 0;
    }
}
