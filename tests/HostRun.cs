using System;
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
    }
}
