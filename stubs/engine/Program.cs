// Stand-in for the game client (engine.exe) that the launcher's START GAME runs:
// it only shows how it was started, so the launch can be checked without the game.
using System;

namespace Engine
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Arguments: " + string.Join(" ", args));
            Console.WriteLine("Folder: " + Environment.CurrentDirectory);
            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
        }
    }
}
