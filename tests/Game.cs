using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CrewUpgrades;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game world a test run, built by the example host with a config the tests choose: English,
/// a sure company draw after two explorations, a flat melee bonus from level 1, and one hold
/// category switched off.
/// </summary>
static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "crew-upgrades-tests-" + System.Guid.NewGuid().ToString("N"));
    public static readonly ushort Port = FreePort();
    public static bool GloveHookedBeforeDelay;
    static readonly List<Object> spawned = new List<Object>();

    static Game()
    {
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "CrewUpgrades.cfg"), Config);
        ExampleHost.Build(Root, false, Port);
        for (int i = 0; i < 20 && !UpgradeRuntime.Ready; i++) Frames(1, 0.1f);
        GloveHookedBeforeDelay = GloveHooked;
        ExampleHost.Terminal.BeginUsingTerminal();
    }

    public const string Config = "[Local UI]\nChinese = false\n[01 - Stamina]\nSprint Stop Fraction = 0.3\n[03 - Strength]\nMelee Damage Bonus = 0,1,2,3,4,5\n" +
        "[05 - Interaction Allowlist]\nCruiser Hood Opening = false\n" +
        "[07 - Company Relations]\nActivation Chance = 1\nExplorations Before Draw = 2\n";

    public static Terminal Terminal => ExampleHost.Terminal;
    public static StartOfRound Round => ExampleHost.Round;
    public static Unity.Netcode.NetworkManager Network => ExampleHost.Network;
    public static GameNetcodeStuff.PlayerControllerB Player => ExampleHost.Round.allPlayerScripts[0];

    public static bool GloveHooked =>
        Harmony.GetPatchInfo(typeof(GoldenGloveScript).GetMethod("CollideWhileExtending"))?.Owners.Contains(CrewPlugin.Guid) == true;

    public static void Frames(int count, float deltaTime = 0.05f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame(deltaTime);
    }

    /// <summary>The crew is fired: no levels, starting credits, at the terminal; earlier test objects are gone.</summary>
    public static void Fresh()
    {
        foreach (Object item in spawned) Object.Destroy(item);
        spawned.Clear();
        Round.ResetShip();
        Terminal.BeginUsingTerminal();
        Type("exit");
        Terminal.BeginUsingTerminal();
        Frames(1);
    }

    public static T Spawn<T>(Vector3 position) where T : Component
    {
        GameObject owner = new GameObject(typeof(T).Name);
        owner.transform.position = position;
        spawned.Add(owner);
        return owner.AddComponent<T>();
    }

    /// <summary>Types each line into the terminal and returns the screen.</summary>
    public static string Type(params string[] lines)
    {
        foreach (string line in lines) ExampleHost.Type(line);
        Frames(1);
        return Terminal.screenText.text;
    }

    public static void Buy(UpgradeKind kind)
    {
        Assert.Contains("Purchased. Applied to the whole crew.", Type("upgrades", ((int)kind + 1).ToString(), ""));
    }

    /// <summary>Runs the example as a player would, with these lines as its input, while this host keeps running frames.</summary>
    public static string RunExample(string directory, string input, params string[] arguments)
    {
        Directory.CreateDirectory(directory);
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(ExampleHost).Assembly.Location);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process example = Process.Start(start);
        Task<string> output = example.StandardOutput.ReadToEndAsync();
        example.StandardInput.Write(input);
        example.StandardInput.Close();
        for (int i = 0; i < 6000 && !example.HasExited; i++) { Frames(1, 0.005f); Thread.Sleep(10); }
        return output.Result;
    }

    static ushort FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
