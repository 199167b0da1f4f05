// The host program's entry (stand-in for the game's executable with its mod loader).
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string run = Path.Combine(Directory.GetCurrentDirectory(), "run");
            bool bare = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--run" && i + 1 < args.Length) run = args[++i];
                else if (args[i] == "--bare") bare = true;
                else { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
            }
            var host = new Host(run, Console.Out);
            host.Layout(!bare);
            return host.RunPatchers() ? 0 : 1;
        }
    }
}
