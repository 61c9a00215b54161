using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PeakTp.Tests
{
    /// <summary>Runs the example host on a script in its own process, as a user would, and returns what it printed.</summary>
    internal static class HostRun
    {
        internal static string NewGame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "peaktp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string ConfigDir(string game) => Path.Combine(game, "BepInEx", "config");

        internal static string CfgPath(string game) => Path.Combine(ConfigDir(game), "com.github.jallaria.peaktp.cfg");

        internal static string FavoritesPath(string game) => Path.Combine(ConfigDir(game), "com.github.jallaria.peaktp", "favorites.json");

        /// <summary>Writes the game's cfg before the plugin first reads it.</summary>
        internal static void WriteCfg(string game, string text)
        {
            Directory.CreateDirectory(ConfigDir(game));
            File.WriteAllText(CfgPath(game), text);
        }

        internal static string Run(string script, string game = null)
        {
            game ??= NewGame();
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            info.ArgumentList.Add("--game");
            info.ArgumentList.Add(game);
            using Process process = Process.Start(info);
            process.StandardInput.Write(script.Replace("\n    ", "\n"));
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output + error;
        }
    
        /// <summary>The output's lines that start with the prefix.</summary>
        internal static string[] Lines(string output, string prefix)
        {
            return Array.FindAll(output.Replace("\r", string.Empty).Split('\n'), l => l.StartsWith(prefix));
        }

        /// <summary>Each block starts at a line with the marker and runs on over the lines with the prefix.</summary>
        internal static List<string> Blocks(string output, string marker, string prefix)
        {
            var blocks = new List<List<string>>();
            bool inBlock = false;
            foreach (string line in output.Replace("\r", string.Empty).Split('\n'))
            {
                bool start = line.StartsWith(marker);
                if (start)
                {
                    blocks.Add(new List<string>());
                }
                inBlock = start || (inBlock && line.StartsWith(prefix));
                if (inBlock)
                {
                    blocks[blocks.Count - 1].Add(line);
                }
            }
            return blocks.ConvertAll(b => string.Join("\n", b));
        }

        /// <summary>What each `screen` command printed, its cursor line first, one string per command.</summary>
        internal static List<string> Screens(string output) => Blocks(output, "screen: cursor", "screen: ");
    }
}
