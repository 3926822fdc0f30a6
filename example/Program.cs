using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CrewUpgrades
{
    /// <summary>
    /// Does the host program's part for the plug-in with the stand-ins in stubs/: builds the game
    /// world, loads the plug-in as BepInEx would, runs frames, types lines into the terminal and
    /// plays game events.
    /// </summary>
    public static class ExampleHost
    {
        public static NetworkManager Network;
        public static StartOfRound Round;
        public static Terminal Terminal;

        /// <summary>Config and saves go to folders under root; a client joins the host at port instead of hosting.</summary>
        public static void Build(string root, bool client, ushort port)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Application.persistentDataPath = Path.Combine(root, "saves");
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Network.Port = port;
            if (client) Network.StartClient(); else Network.StartHost();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            new GameObject("StartMatchLever").AddComponent<StartMatchLever>();
            Chainloader.Load(typeof(CrewPlugin).Assembly);
            SceneManager.LoadScene("SampleSceneRelay");
            // Another mod, loaded after this plug-in started; its weapon is hooked about 4 s later.
            Chainloader.Load(Assembly.Load("LCGoldScrapMod"));
        }

        /// <summary>Types one line as the game does: appended to the screen, counted in textAdded, submitted.</summary>
        public static void Type(string line)
        {
            Terminal.screenText.text += line;
            Terminal.textAdded = line.Length;
            Terminal.OnSubmit();
        }

        /// <summary>Game events for the host: /launch [level id], /orbit, /quota, /fired, /save.</summary>
        public static string Event(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "/launch":
                    if (words.Length > 1) Round.ChangeLevel(int.Parse(words[1]));
                    Round.StartGame();
                    break;
                case "/orbit": Round.SetShipReadyToLand(); break;
                case "/quota": TimeOfDay.Instance.SetNewProfitQuota(); break;
                case "/fired": Round.ResetShip(); break;
                case "/save": GameNetworkManager.Instance.SaveGameValues(); break;
                default: return "Unknown event " + words[0] + ". Events: /launch [level id], /orbit, /quota, /fired, /save";
            }
            return $"{Round.currentLevel.PlanetName}, {(Round.inShipPhase ? "in orbit" : "landed")}, days spent {Round.gameStats.daysSpent}, " +
                   $"buying rate {Round.companyBuyingRate * 100:0.##}%, credits {Terminal.groupCredits}";
        }

        /// <summary>Runs frames of real time for the given seconds.</summary>
        public static void Run(double seconds, Stopwatch clock)
        {
            double until = clock.Elapsed.TotalSeconds + seconds;
            double last = clock.Elapsed.TotalSeconds;
            while (clock.Elapsed.TotalSeconds < until)
            {
                Thread.Sleep(15);
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Frame((float)(now - last));
                last = now;
                Show();
            }
        }

        static string shown = "";

        /// <summary>Prints the terminal's screen whenever it changed.</summary>
        static void Show()
        {
            string screen = Terminal.screenText.text;
            if (screen == shown || screen.Length == 0) return;
            shown = screen;
            Console.WriteLine("---- terminal ----\n" + screen.TrimEnd() + "\n------------------");
        }

        public static int Main(string[] args)
        {
            bool client = args.Contains("--client");
            int portAt = Array.IndexOf(args, "--port");
            ushort port = portAt >= 0 && portAt + 1 < args.Length ? ushort.Parse(args[portAt + 1]) : (ushort)7777;
            Build(Path.Combine(Directory.GetCurrentDirectory(), client ? "client" : "host"), client, port);
            Stopwatch clock = Stopwatch.StartNew();
            // The game loads before the first line: the round starts and the crew's state arrives.
            while (!UpgradeRuntime.Ready && clock.Elapsed.TotalSeconds < 10) Run(0.1, clock);
            Terminal.BeginUsingTerminal();
            Run(0.2, clock);
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line))
                {
                    if (line.StartsWith("/")) Console.WriteLine(Event(line));
                    else Type(line);
                }
                Run(0.1, clock);
            }
            Run(1.5, clock);
            Application.Quit();
            Network.Shutdown();
            Console.WriteLine("Quit. Plug-in patches left: " + (Harmony.HasAnyPatches(CrewPlugin.Guid) ? "some" : "none"));
            return 0;
        }
    }
}
