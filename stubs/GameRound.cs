// Stand-in for the game's round, quota, terminal and HUD classes (global namespace): written from
// what src/ calls and patches, not from the game. It keeps a round's levels, credits and days so
// that the plug-in's patches run against them.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public sealed class SelectableLevel
{
    public int levelID;
    public string PlanetName;
    public bool planetHasTime;
}

public sealed class EndOfGameStats
{
    public int daysSpent;
}

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public const int StartingCredits = 1000;
    /// <summary>
    /// Holds four moons, far fewer than the game lists; level 3 is the Company, as in the game.
    /// </summary>
    public SelectableLevel[] levels =
    {
        new SelectableLevel { levelID = 0, PlanetName = "Experimentation", planetHasTime = true },
        new SelectableLevel { levelID = 1, PlanetName = "Assurance", planetHasTime = true },
        new SelectableLevel { levelID = 2, PlanetName = "Vow", planetHasTime = true },
        new SelectableLevel { levelID = 3, PlanetName = "Gordion (the Company)", planetHasTime = false }
    };
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public bool inShipPhase = true;
    public bool beganLoadingNewLevel;
    public float companyBuyingRate = 0.4f;
    public PlayerControllerB[] allPlayerScripts;
    readonly System.Random seeds = new System.Random();

    /// <summary>Four player slots inside the ship next to the terminal; each connected client takes its slot.</summary>
    void Awake()
    {
        Instance = this;
        currentLevel = levels[currentLevelID];
        allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            allPlayerScripts[i] = new GameObject("Player " + i).AddComponent<PlayerControllerB>();
            allPlayerScripts[i].transform.position = new Vector3(i, 0, 1);
            allPlayerScripts[i].isInHangarShipRoom = true;
        }
        NetworkManager manager = NetworkManager.Singleton;
        manager.OnClientConnectedCallback += Joined;
        manager.OnClientDisconnectCallback += id => { if (id < 4) allPlayerScripts[id].isPlayerControlled = false; };
        foreach (ulong id in manager.ConnectedClientsIds) Joined(id);
    }

    void Joined(ulong id)
    {
        if (id >= 4) return;
        allPlayerScripts[id].actualClientId = id;
        allPlayerScripts[id].isPlayerControlled = true;
        if (id == NetworkManager.Singleton.LocalClientId && GameNetworkManager.Instance != null)
            GameNetworkManager.Instance.localPlayerController = allPlayerScripts[id];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { TimeOfDay.Instance?.SetBuyingRateForDay(); }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = Math.Clamp(levelID, 0, levels.Length - 1);
        currentLevel = levels[currentLevelID];
    }

    /// <summary>Leaves the ship phase and begins loading the chosen level with a new map seed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase || beganLoadingNewLevel) return;
        inShipPhase = false;
        beganLoadingNewLevel = true;
        // Only picks a seed and sets the flags; the game's StartGame also loads the moon's scene
        // over the network, which this stub never does.
        randomMapSeed = seeds.Next(1, 100000000);
        Debug.Log("Landing on " + currentLevel.PlanetName + ", seed " + randomMapSeed);
    }

    /// <summary>The return to orbit: a day spent, back in the ship phase.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        if (inShipPhase) return;
        inShipPhase = true;
        beganLoadingNewLevel = false;
        gameStats.daysSpent++;
        TimeOfDay.Instance.daysUntilDeadline = Math.Max(0, TimeOfDay.Instance.daysUntilDeadline - 1);
        TimeOfDay.Instance.SetBuyingRateForDay();
        Debug.Log("Back in orbit. Days spent: " + gameStats.daysSpent);
    }

    /// <summary>The crew is fired: credits, quota and days start over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // Resets only credits, days, the fulfilled-quota count and the deadline; the game's
        // ResetShip also clears unlockables and items, which this stub leaves alone.
        Terminal terminal = FindObjectOfType<Terminal>();
        terminal.groupCredits = StartingCredits;
        terminal.SyncGroupCreditsClientRpc(StartingCredits, 0);
        gameStats.daysSpent = 0;
        TimeOfDay.Instance.timesFulfilledQuota = 0;
        TimeOfDay.Instance.daysUntilDeadline = 3;
        TimeOfDay.Instance.SetBuyingRateForDay();
    }
}

public sealed class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;

    void Awake() { Instance = this; }

    /// <summary>A fulfilled quota: the count rises and the deadline starts over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        daysUntilDeadline = 3;
        SetBuyingRateForDay();
    }

    /// <summary>The rate rises from 40% with three days left to 100% on the deadline.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBuyingRateForDay()
    {
        StartOfRound.Instance.companyBuyingRate = 1f - daysUntilDeadline * 0.2f;
    }
}

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public string lastTip;

    void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
    {
        // Only stores and logs the tip and ignores isWarning, unlike the game, which shows it on
        // the HUD.
        lastTip = headerText + ": " + bodyText;
        Debug.Log("[Tip] " + lastTip);
    }
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }

    /// <summary>The host writes the group credits into the save, as the game keeps them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!NetworkManager.Singleton.IsServer) return;
        // Saves only the group credits, unlike the game, which also writes the quota, deadline and
        // other ship state here.
        ES3.Save("GroupCredits", FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
    }
}

public sealed class RoundManager
{
    public static float lastNoiseRange;

    public static void PlayAudibleNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness,
        int timesPlayedInSameSpot, bool noiseIsInsideClosedShip, int noiseID)
    {
        // Only records the range; the game's method alerts enemies that can hear within it, while
        // this stub alerts none.
        lastNoiseRange = noiseRange;
    }
}

public sealed class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int playSyncedClip, buyItemIndex, buyVehicleIndex, shipUnlockableID, buyRerouteToMoon,
        displayPlanetInfo, storyLogFileID, creatureFileID;
}

public sealed class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public bool terminalInUse;
    public int textAdded;
    public TMP_InputField screenText = new TMP_InputField();
    public InteractTrigger placeableObject;
    public TerminalNode currentNode;

    void Awake() { placeableObject = gameObject.AddComponent<InteractTrigger>(); }

    /// <summary>The host takes the credits from the save, or the starting amount, and sends them to each player who joins.</summary>
    void Start()
    {
        if (!IsServer) return;
        groupCredits = ES3.Load("GroupCredits", GameNetworkManager.Instance.currentSaveFileName, StartOfRound.StartingCredits);
        NetworkManager.Singleton.OnClientConnectedCallback += id => SyncGroupCreditsClientRpc(groupCredits, 0);
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        screenText.text = "";
        SetTerminalInUseServerRpc(true);
    }

    public void SetTerminalInUseServerRpc(bool inUse)
    {
        if (ServerRpc(nameof(SetTerminalInUseServerRpc), inUse ? 1 : 0)) placeableObject.inUse = inUse;
    }

    /// <summary>The game's own parser: this stand-in knows no words and answers with a plain page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse) return;
        string typed = screenText.text.Substring(screenText.text.Length - Math.Clamp(textAdded, 0, screenText.text.Length)).Trim();
        TerminalNode page = ScriptableObject.CreateInstance<TerminalNode>();
        page.clearPreviousText = true;
        page.displayText = typed.Length == 0 ? "" : "[There was no action supplied with the word \"" + typed + "\".]\n";
        LoadNewNode(page);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
        if (syncTerminalInUse) SetTerminalInUseServerRpc(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        if (node.clearPreviousText) screenText.text = "";
        screenText.text += node.displayText;
        textAdded = 0;
        currentNode = node;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        ClientRpc(nameof(SyncGroupCreditsClientRpc), newGroupCredits, numItemsInShip);
        groupCredits = newGroupCredits;
    }
}

public sealed class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;

    /// <summary>Pulling the lever in orbit lands the ship; on a moon it returns to orbit.</summary>
    public void PullLever()
    {
        StartOfRound round = StartOfRound.Instance;
        leverHasBeenPulled = round.inShipPhase;
        if (round.inShipPhase) round.StartGame();
        else round.SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelStartGameClientRpc()
    {
        ClientRpc(nameof(CancelStartGameClientRpc));
        leverHasBeenPulled = false;
        Debug.Log("Ship launch cancelled.");
    }
}
