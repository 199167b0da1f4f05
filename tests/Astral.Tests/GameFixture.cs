using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameHost;
using Xunit;

namespace Astral.Tests
{
    /// <summary>One started game for the whole test process (Harmony patches are process-wide),
    /// started through the host's own start code.</summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Host Host;
        public readonly bool Started;

        public GameFixture()
        {
            Host = new Host(Path.Combine(Path.GetTempPath(), "astral-game-" + Guid.NewGuid().ToString("N")), Log);
            Started = Host.Start(true, Host.DefaultDataDir);
        }

        /// <summary>Runs host commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int mark = Log.GetStringBuilder().Length;
            foreach (string command in commands)
                Host.Command(command);
            return Log.ToString().Substring(mark);
        }

        public void Dispose() => Host.Quit();

        /// <summary>Runs GameHost as a child process (another configuration than the shared game) with
        /// the given options and commands; returns its exit code and output.</summary>
        public static (int code, string output) RunHost(string options, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" " + options)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            using var process = Process.Start(start);
            foreach (string command in commands)
                process.StandardInput.WriteLine(command);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>RunHost that must end with exit code 0; returns the output.</summary>
        public static string RunHostOk(string options, params string[] commands)
        {
            var (code, output) = RunHost(options, commands);
            Assert.Equal(0, code);
            return output;
        }

        /// <summary>A new run folder path; given pairs (path under it, text), the folder holds those files.</summary>
        public static string NewRunDir(params string[] files)
        {
            string run = Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(run, files[i])));
                File.WriteAllText(Path.Combine(run, files[i]), files[i + 1]);
            }
            return run;
        }

        /// <summary>The options "--run DIR" for a new run folder.</summary>
        public static string NewRun => "--run \"" + NewRunDir() + "\"";

        /// <summary>A copy of the base catalog with one file edited.</summary>
        public static string DataCopy(string file, Func<string, string> edit)
        {
            string dir = Directory.CreateDirectory(NewRunDir()).FullName;
            foreach (string path in Directory.GetFiles(Host.DefaultDataDir))
                File.Copy(path, Path.Combine(dir, Path.GetFileName(path)));
            File.WriteAllText(Path.Combine(dir, file), edit(File.ReadAllText(Path.Combine(dir, file))));
            return dir;
        }

        /// <summary>A plugins folder in the run folder holding the installed plugins but the one left out.</summary>
        public static string PluginsCopy(string run, string leftOut = null)
        {
            string plugins = Directory.CreateDirectory(Path.Combine(run, "BepInEx", "plugins")).FullName;
            foreach (string file in Directory.GetFiles(Path.Combine(Host.ModsDir, "plugins")).Where(f => Path.GetFileName(f) != leftOut))
                File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
            return plugins;
        }

        /// <summary>The first group of the pattern's first match, as a number.</summary>
        public static int Number(string text, string pattern) => int.Parse(Regex.Match(text, pattern).Groups[1].Value);

        /// <summary>The Astral tab's index, as the start logged it.</summary>
        public int AstralTab => Number(Log.ToString(), @"patches installed.*\| tab=(\d+)");

        /// <summary>A type of the started mods, by full name.</summary>
        public static Type ModType(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);

        /// <summary>A static field of a started mod's class.</summary>
        public static FieldInfo Field(string type, string field) => ModType(type).GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        public static object Static(string type, string field) => Field(type, field).GetValue(null);

        /// <summary>Calls a static method, or an instance method of the plugin, of a started mod.</summary>
        public static object Call(string type, string method, params object[] args)
        {
            MethodInfo m = ModType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m.Invoke(m.IsStatic ? null : Static("JalsaTec.Plugin", "Instance"), args);
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
