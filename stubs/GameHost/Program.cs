// The host program's entry (stand-in for the game's executable with its mod loader): starts the
// game, then runs the commands read from standard input or a script file, one a line.
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string run = Path.Combine(Directory.GetCurrentDirectory(), "run");
            string data = Host.DefaultDataDir, script = null;
            bool bare = false, patchers = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--run" && i + 1 < args.Length) run = args[++i];
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
                else if (args[i] == "--bare") bare = true;
                else if (args[i] == "--no-patchers") patchers = false;
                else { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
            }
            var host = new Host(run, Console.Out);
            if (!host.Start(!bare, data, patchers))
                return 1;
            TextReader commands = script != null ? new StreamReader(script) : Console.In;
            for (string line; (line = commands.ReadLine()) != null; )
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line.Trim());
                if (!host.Command(line.Trim()))
                    break;
            }
            host.Quit();
            return 0;
        }
    }
}
