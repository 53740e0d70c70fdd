// Stand-in for the game (Game\landato.exe), which is another program: it shows where it was
// started and runs until the launcher stops it.
using System;
using System.Threading;

namespace Landato
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("landato: " + Environment.CurrentDirectory + " LANDATO_GAME_DIR=" + Environment.GetEnvironmentVariable("LANDATO_GAME_DIR"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
