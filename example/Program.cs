/*
 * Starts the host: dotnet run --project example -- GAMEDIR [--lookingglass] [--riskofoptions],
 * then reads one game event a line from standard input (see the README for the commands).
 */
using System;
using System.Linq;

namespace TierLens.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0 || args.Skip(1).Any(a => a != "--lookingglass" && a != "--riskofoptions"))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- GAMEDIR [--lookingglass] [--riskofoptions]");
                return 2;
            }
            Host.Start(args[0], args.Contains("--lookingglass"), args.Contains("--riskofoptions"));
            string line;
            while ((line = Console.ReadLine()) != null) Host.Run(line, Console.Out);
            return 0;
        }
    }
}
