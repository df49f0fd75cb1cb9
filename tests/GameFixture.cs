/*
 * The one game that every test shares, booted once through the example's own path (the preloader,
 * the game's first scene, the loader's start of the plugin) in a folder of its own with the
 * developer commands on. The plugin's state is static, so the tests run one after another in the
 * "game" collection; each starts from Reset. The log is the console, captured.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using InsideCoop.Example;
using UnityEngine;
using Xunit;

namespace InsideCoop.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    public sealed class GameFixture
    {
        public static string Root { get; private set; }
        static readonly StringWriter log = new StringWriter();
        static bool booted;

        public GameFixture() => Boot();

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            Root = Path.Combine(Path.GetTempPath(), "insidecoop-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            BepInEx.Paths.GameRootPath = Root;
            StorageBase.Folder = Root;
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Dev]\nDevCommands = true\n");
            Console.SetOut(TextWriter.Synchronized(log));
            Program.Boot();
            Frames(2);
        }

        public static int Mark => log.GetStringBuilder().Length;
        public static string Log => log.ToString();
        public static string LogSince(int mark) => log.ToString().Substring(mark);

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.RunFrame();
        }

        /// <summary>Runs frames, with a little real time between them, until the condition holds.</summary>
        public static bool Until(Func<bool> condition, double seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Engine.RunFrame();
                Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>Hands the game one command file and runs frames until it is taken.</summary>
        public static void Run(params string[] lines)
        {
            string file = Path.Combine(BepInEx.Paths.BepInExRootPath, "insidecoop_cmd_" + Environment.ProcessId + ".txt");
            File.WriteAllLines(file, lines);
            Assert.True(Until(() => !File.Exists(file)), "command file not taken");
            Frames(1);
        }

        /// <summary>No session, the title left and the level loaded, at full speed.</summary>
        public static void Reset()
        {
            Session.Stop("user");
            if (MenuManager.isActive) { GameManager.Resume(); MenuManager.CloseAll(); }
            Time.timeScale = 1f;
            if (GameEventManager.IsTitleMenu()) Run("anykey");
            Assert.True(Until(() => GameManager.IsPlaying() && !GameManager.IsLoading() && InsideCoop.UI.Splash.Done, 10), "game not playing");
        }
    }
}
