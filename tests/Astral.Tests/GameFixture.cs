using System;
using System.Diagnostics;
using System.IO;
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

        public static string NewRunDir() => Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
