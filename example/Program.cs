/*
 * Reads the command line, where --game DIR sets the game folder (game by default, made absolute)
 * and any other argument becomes the script path, the last one winning. It then runs the script,
 * or standard input without one, through a Host printing to UTF-8 standard output, and returns 0
 * once it ends.
 */
using System;
using System.IO;

namespace Example
{
    /// <summary>`example [SCRIPT] [--game DIR]`: runs the script (standard input without one) against the plugin.</summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string script = null;
            string gameDir = "game";
            for (int i = 0; i < args.Length; i++)
            {
                // A --game with nothing after it fails this test and is taken as the script path.
                if (args[i] == "--game" && i + 1 < args.Length)
                {
                    gameDir = args[++i];
                }
                else
                {
                    script = args[i];
                }
            }

            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var host = new Host(Path.GetFullPath(gameDir), Console.Out);
            using (TextReader reader = script != null ? new StreamReader(script) : Console.In)
            {
                host.Run(reader);
            }
            return 0;
        }
    }
}
