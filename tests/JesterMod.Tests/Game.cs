using System;
using System.IO;
using GameHost;
using HarmonyLib;
using Xunit;

// Harmony's patches and the game's singletons are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JesterMod.Tests
{
    /// <summary>
    /// Starts the plug-in as the host program does, in a fresh game folder holding the given
    /// config text, and plays typed commands through the host program's session.
    /// </summary>
    internal sealed class Game
    {
        public const string ConfigPath = "BepInEx/config/com.jestermod.plugin.cfg";
        private readonly Session session = new();

        public Game(string? config = null)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "game");
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.SetCurrentDirectory(Directory.CreateDirectory(folder).FullName);
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, config);
            }
            // The previous load's patches are removed, so this load's are the only ones in place.
            new Harmony("com.jestermod.plugin").UnpatchAll("com.jestermod.plugin");
            JesterAssignmentPatch.ResetForNewRound();
            StartOutput = Capture(Program.Start);
        }

        public string StartOutput { get; }

        /// <summary>
        /// Returns what the commands printed.
        /// </summary>
        public string Run(params string[] lines) => Capture(() =>
        {
            foreach (string line in lines)
            {
                session.Run(line);
            }
        });

        public static string Capture(Action action)
        {
            TextWriter previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return writer.ToString();
        }
    }
}
