/*
 * Exercises crew upgrades over real connections. One test runs the example program as a second
 * process in client mode, with its own config, and checks that its terminal purchases change the
 * host's credits and levels. The other opens a bare TCP connection to the host port. It checks
 * that launches and purchases are held while that peer is connected and resume once it leaves.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using CrewUpgrades;
using Xunit;

public class MultiplayerTests
{
    [Fact]
    public void ClientProcessBuysThroughTheHost()
    {
        Game.Fresh();
        string folder = Path.Combine(Game.Root, "player2");
        Directory.CreateDirectory(Path.Combine(folder, "client", "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "client", "BepInEx", "config", "CrewUpgrades.cfg"),
            "[Local UI]\nChinese = false\n[01 - Stamina]\nPurchase Prices = 1,1,1,1,1\n");
        // The scripted input lists upgrades, inspects item 2 and confirms with an empty line, then
        // does the same again. The second confirmation is expected to be refused with a wait
        // message.
        string client = Game.RunExample(folder, "upgrades\n2\n\n2\n\n", "--client", "--port", Game.Port.ToString());
        // The client's config sets every Stamina price to 1, yet the listing shows $500, so the
        // prices shown come from the host.
        Assert.Contains("1. Stamina   0/5   $500", client);
        Assert.Contains("Group credits: $1000", client);
        Assert.Contains("Purchased. Applied to the whole crew.", client);
        Assert.Contains("2. Action training   1/5   $400", client);
        Assert.Contains("Group credits: $800", client);
        Assert.Contains("Please wait before the next purchase.", client);
        // On the host, credits fell from 1000 to 800 and the level is 1, so only one of the two
        // confirmations went through.
        Assert.Equal((800, 1), (Game.Terminal.groupCredits, UpgradeRuntime.Level(UpgradeKind.ActionTraining)));
        Game.Frames(5);
        // A few frames after the client process ends, its player slot 1 is no longer
        // player-controlled.
        Assert.False(Game.Round.allPlayerScripts[1].isPlayerControlled);
    }

    [Fact]
    public void PeerWithoutThePluginHoldsLaunchAndPurchases()
    {
        Game.Fresh();
        using (TcpClient peer = new TcpClient())
        {
            peer.Connect(IPAddress.Loopback, Game.Port);
            // The raw connection is accepted asynchronously, so this polls up to 100 times until
            // the host counts a second client.
            for (int i = 0; i < 100 && Game.Network.ConnectedClients.Count < 2; i++) { Game.Frames(1); System.Threading.Thread.Sleep(10); }
            ExampleHost.Event("/launch 1");
            Assert.True(Game.Round.inShipPhase);
            Assert.StartsWith("Crew Upgrades: Waiting for CrewUpgrades on every player.", HUDManager.Instance.lastTip);
            Assert.Contains("Waiting for host synchronization.", Game.Type("upgrades", "2", ""));
        }
        // After the socket is disposed, this waits the same way for the host to drop back to one
        // client before launching again.
        for (int i = 0; i < 100 && Game.Network.ConnectedClients.Count > 1; i++) { Game.Frames(1); System.Threading.Thread.Sleep(10); }
        ExampleHost.Event("/launch 1");
        Assert.False(Game.Round.inShipPhase);
        ExampleHost.Event("/orbit");
    }
}
