/*
 * Keeps a crew's shared upgrade progression in static state for a networked session. The server
 * loads it from the current save once the active round has started, saves it after each change and
 * publishes it to peers. Clients replace their copy through AcceptState. The Harmony patches at
 * the end route game events (launch, landing, new quota, ship reset, game save) into runtime
 * methods that update the state, save it, recompute the company buying rate and publish again.
 * Ready gates upgrade levels, purchases and the buying-rate bonus, and it drops on connection
 * changes and failed saves.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CrewUpgrades;

public static class UpgradeRuntime
{
    public static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Starts as validated defaults, so readers see a usable value before Initialize runs.
    /// </summary>
    public static UpgradeSettings Settings { get; private set; } = new UpgradeSettings().ValidatedCopy();
    internal static TeamProgression State = new TeamProgression();
    public static bool Ready { get; private set; }

    /// <summary>
    /// The host's own validated configuration. Settings is reset to it on connection changes and
    /// before each load, because AcceptState overwrites Settings with values received from the
    /// server.
    /// </summary>
    static UpgradeSettings localSettings;
    /// <summary>
    /// loaded means the server has read this session's save. saveBlocked stops every later Save
    /// after a failed or uncertain write, and only NewConnection clears it.
    /// </summary>
    static bool loaded, saveBlocked;
    static StartOfRound initializedRound;
    static string saveFile;
    /// <summary>
    /// Identifies the trip in progress as "quotaMarker:daysSpent:mapSeed". BeginTrip sets it and
    /// CompleteTrip consumes it.
    /// </summary>
    static string pendingTrip;
    static bool pendingExploration, pendingBonusNotice;
    /// <summary>
    /// nextRetry spaces load attempts 2 seconds apart, and nextTip spaces the launch-blocked tip 4
    /// seconds apart.
    /// </summary>
    static float nextRetry, nextTip;

    internal static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening &&
                                      NetworkManager.Singleton.IsServer;
    /// <summary>
    /// Returns 0 while not ready or when the kind is disabled, so effects stop rather than use
    /// stale state.
    /// </summary>
    public static int Level(UpgradeKind kind) => Ready && Settings.IsEnabled(kind) ? State.Level(kind) : 0;

    internal static void Initialize(ManualLogSource log, UpgradeSettings settings)
    {
        Log = log;
        Settings = localSettings = settings.ValidatedCopy();
    }

    /// <summary>
    /// The network tick and the pending notice run on every call. Loading runs only on the server,
    /// once per connection, after the current StartOfRound has run Start, and at most every 2
    /// seconds. An empty save name simply waits for the next retry.
    /// </summary>
    internal static void Tick()
    {
        try
        {
            UpgradeNetwork.Tick();
            TryShowBonusNotice();
            if (!IsServer || loaded || StartOfRound.Instance == null ||
                initializedRound != StartOfRound.Instance || TimeOfDay.Instance == null ||
                Time.realtimeSinceStartup < nextRetry) return;
            nextRetry = Time.realtimeSinceStartup + 2f;
            saveFile = GameNetworkManager.Instance?.currentSaveFileName;
            if (string.IsNullOrEmpty(saveFile)) return;
            // Restores the host configuration so that the load validates against it and not
            // against settings received earlier.
            Settings = localSettings;
            State = UpgradeSave.Load(saveFile, Settings);
            pendingTrip = null;
            pendingExploration = false;
            State.NewQuota(TimeOfDay.Instance.timesFulfilledQuota);
            loaded = Ready = true;
            Log.LogInfo($"Crew progression loaded: {saveFile}, revision {State.Revision}");
            RefreshBuyingRate();
            UpgradeNetwork.Publish();
            if (State.CompanyActive && Settings.CompanyNotify) NotifyBonus();
        }
        catch (Exception exception) { Log?.LogError($"Crew runtime: {exception}"); }
    }

    /// <summary>
    /// Clears all session state. This is the only place that lifts saveBlocked.
    /// </summary>
    internal static void NewConnection()
    {
        saveBlocked = loaded = Ready = false;
        State = new TeamProgression();
        Settings = localSettings;
        pendingTrip = null;
        pendingExploration = false;
        nextRetry = 0;
        pendingBonusNotice = false;
        UpgradeTerminal.Close();
        StrengthUpgrades.Reset();
    }

    internal static void MarkRoundStarted(StartOfRound round) => initializedRound = round;

    internal static void EndConnection()
    {
        // Saves first, because Save needs loaded and saveFile, which are cleared below.
        Save();
        Ready = loaded = false;
        State = new TeamProgression();
        Settings = localSettings;
        pendingTrip = null;
        pendingExploration = false;
        saveFile = null;
        pendingBonusNotice = false;
        UpgradeTerminal.Close();
        StrengthUpgrades.Reset();
    }

    internal static void AcceptState(UpgradeSettings settings, TeamProgression state, bool usable = true)
    {
        // Computed before State is replaced, so it is true only on a transition into an active
        // bonus. For example, previous inactive and incoming active notifies, while active then
        // active does not.
        bool activated = (!Ready || !State.CompanyActive) && state.CompanyActive;
        Settings = settings.ValidatedCopy();
        State = state.ValidatedCopy(Settings);
        // With usable false, the state is kept for display, but Level and purchases act as not
        // ready.
        Ready = usable;
        if (!State.CompanyActive) pendingBonusNotice = false;
        RefreshBuyingRate();
        if (usable && activated && Settings.CompanyNotify) NotifyBonus();
        UpgradeTerminal.Refresh();
    }

    /// <summary>
    /// Returns false without writing when not the server, not loaded, blocked or without a file. On
    /// a failed write it blocks further saves, drops Ready, strips the bonus from the buying rate
    /// and publishes the not-ready state.
    /// </summary>
    internal static bool Save()
    {
        if (!IsServer || !loaded || saveBlocked || string.IsNullOrEmpty(saveFile)) return false;
        if (UpgradeSave.Store(saveFile, State)) return true;
        saveBlocked = true;
        Ready = false;
        RefreshBuyingRate();
        UpgradeNetwork.Publish();
        return false;
    }

    /// <summary>
    /// Returns a reason string, with "ok" on success. expectedLevel goes to TryPurchase with the
    /// sender's view of the current level.
    /// </summary>
    internal static string Purchase(ulong sender, UpgradeKind kind, int expectedLevel)
    {
        if (!IsServer || !Ready) return "not-ready";
        if (Settings.RequireAllPlayers && !UpgradeNetwork.AllPeersReady)
            return "not-ready";

        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        StartOfRound round = StartOfRound.Instance;
        if (terminal == null || round == null) return "not-ready";

        // Buying belongs to the terminal's *in use* state, not to a proximity prompt.
        // Senders are compared with Unity Netcode's native client identifier.
        PlayerControllerB player = null;
        foreach (PlayerControllerB candidate in round.allPlayerScripts)
            if (candidate != null && candidate.actualClientId == sender && candidate.isPlayerControlled)
            {
                player = candidate;
                break;
            }
        // The buyer must be alive, inside the ship room, within 8 units of the terminal, and the
        // terminal must be in use.
        if (player == null || player.isPlayerDead || !player.isInHangarShipRoom ||
            Vector3.Distance(player.transform.position, terminal.transform.position) > 8f ||
            terminal.placeableObject == null || !terminal.placeableObject.inUse)
            return "terminal-required";

        // TryPurchase debits this local copy by reference. The terminal balance changes only after
        // the save outcome is known.
        int credits = terminal.groupCredits;
        // Snapshot for rollback when the save definitely did not commit.
        TeamProgression old = State.ValidatedCopy(Settings);
        var result = State.TryPurchase(kind, expectedLevel, ref credits, Settings);
        if (!result.Success) return result.Reason;

        var commit = UpgradeSave.StorePurchase(saveFile, State, credits);
        if (commit == PurchaseCommit.NotCommitted) { State = old; return "save-failed"; }
        if (commit == PurchaseCommit.Unknown)
        {
            // Never roll back a possibly committed purchase. Publish the debited state for observability.
            saveBlocked = true;
            Ready = false;
            terminal.groupCredits = credits;
            try { terminal.SyncGroupCreditsClientRpc(credits, -1); }
            catch (Exception exception) { Log.LogError($"Could not broadcast the provisional balance: {exception}"); }
            RefreshBuyingRate();
            UpgradeNetwork.Publish();
            return "save-uncertain";
        }

        // Credits are applied only after a confirmed commit. A failed broadcast is only logged,
        // because the save already holds the new balance.
        terminal.groupCredits = credits;
        try { terminal.SyncGroupCreditsClientRpc(credits, -1); }
        catch (Exception exception) { Log.LogError($"Purchase committed, but the native credit broadcast failed: {exception}"); }
        Log.LogInfo($"Upgrade bought by {sender}: {kind} level {result.NewLevel}, cost {result.Cost}, credits {credits}.");
        UpgradeNetwork.Publish();
        return "ok";
    }

    internal static bool CanLaunch()
    {
        // Launch is allowed on clients, when the mod is disabled, or when ready with every
        // required peer ready. Otherwise the lever is cancelled and false makes the prefix skip
        // StartGame.
        if (!IsServer || !Settings.Enabled || (Ready && (!Settings.RequireAllPlayers ||
            UpgradeNetwork.AllPeersReady))) return true;
        if (Time.realtimeSinceStartup >= nextTip)
        {
            nextTip = Time.realtimeSinceStartup + 4f;
            HUDManager.Instance?.DisplayTip("Crew Upgrades", UpgradeTerminal.Chinese ?
                "有玩家尚未同步 CrewUpgrades，请确认全员安装相同版本。" :
                "Waiting for CrewUpgrades on every player. Install the same version on all clients.", true);
        }
        UnityEngine.Object.FindObjectOfType<StartMatchLever>()?.CancelStartGameClientRpc();
        return false;
    }

    internal static void BeginTrip(StartOfRound round)
    {
        if (!IsServer || !Ready) return;
        // Only moons with planetHasTime and a level ID other than 3 count as explorations.
        pendingExploration = round.currentLevel != null && round.currentLevel.planetHasTime && round.currentLevelID != 3;
        // For example, QuotaMarker 2, day 5 and seed 1234 give "2:5:1234".
        pendingTrip = pendingExploration ? $"{State.QuotaMarker}:{round.gameStats.daysSpent}:{round.randomMapSeed}" : null;
    }

    internal static void CompleteTrip()
    {
        if (!IsServer || !Ready || !pendingExploration || pendingTrip == null) return;
        // Clears the pending trip before counting it, so a repeated landing call cannot count it
        // twice.
        string trip = pendingTrip;
        pendingTrip = null;
        pendingExploration = false;
        bool newlyActivated = State.CompleteExploration(trip, NextDraw(), Settings);
        Save();
        RefreshBuyingRate();
        UpgradeNetwork.Publish();
        // Re-checks Ready because the Save above may have dropped it.
        if (Ready && newlyActivated && Settings.CompanyNotify) NotifyBonus();
        Log.LogInfo($"Exploration completed: {State.ExplorationsCompleted}; company drawn={State.CompanyRolled}, bonus={State.CompanyActive}.");
    }

    /// <summary>
    /// Keeps the top 53 random bits of the GUID's last eight bytes (the version nibble lies in the
    /// first eight) and scales them into [0, 1); for example, all bits set gives 1 - 2^-53.
    /// </summary>
    static double NextDraw() => (BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 8) >> 11) * (1d / (1UL << 53));

    internal static void NewQuota()
    {
        if (!IsServer || !Ready || TimeOfDay.Instance == null) return;
        // Open trips are discarded on a new quota, so a trip cannot count toward the next quota.
        State.NewQuota(TimeOfDay.Instance.timesFulfilledQuota);
        pendingBonusNotice = false;
        pendingTrip = null;
        pendingExploration = false;
        Save();
        RefreshBuyingRate();
        UpgradeNetwork.Publish();
    }

    internal static void Fired()
    {
        if (!IsServer || !Ready) return;
        if (Settings.ResetOnFired) State.ResetAll();
        // Marker -1 followed by NewQuota(0) restarts the quota tracking from zero.
        State.QuotaMarker = -1;
        State.NewQuota(0);
        pendingBonusNotice = false;
        pendingTrip = null;
        pendingExploration = false;
        Save();
        RefreshBuyingRate();
        UpgradeNetwork.Publish();
    }

    /// <summary>
    /// Lets the game recompute the base rate. Its postfix Rate then calls MultiplyBuyingRate, so
    /// the multiplier applies to a fresh base each time instead of compounding.
    /// </summary>
    internal static void RefreshBuyingRate()
    {
        if (TimeOfDay.Instance != null && StartOfRound.Instance != null)
            TimeOfDay.Instance.SetBuyingRateForDay();
    }

    /// <summary>
    /// Multiplies in place. For example, a rate of 0.8 with multiplier 1.5 becomes 1.2.
    /// </summary>
    internal static void MultiplyBuyingRate()
    {
        if (Ready && Settings.IsEnabled(UpgradeKind.CompanyRelations) && State.CompanyActive &&
            StartOfRound.Instance != null)
            StartOfRound.Instance.companyBuyingRate *= Settings.CompanyMultiplier;
    }

    internal static void NotifyBonus()
    {
        pendingBonusNotice = true;
        TryShowBonusNotice();
    }

    static void TryShowBonusNotice()
    {
        // The notice stays pending while the HUD is missing, and Tick retries it every frame.
        if (!pendingBonusNotice || !Ready || !State.CompanyActive || HUDManager.Instance == null) return;
        pendingBonusNotice = false;
        HUDManager.Instance.DisplayTip(
            UpgradeTerminal.Chinese ? "公司收购加价" : "Company bonus",
            UpgradeTerminal.Chinese ?
                $"本配额周期收购价 ×{Settings.CompanyMultiplier:0.##}，可前往公司交货。" :
                $"Company buying rate x{Settings.CompanyMultiplier:0.##} for this quota. Ready for delivery.");
    }

    internal static void Shutdown()
    {
        Save();
        UpgradeNetwork.Shutdown();
    }
}

[HarmonyPatch]
static class ProgressionPatches
{
    [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    static bool BeforeLaunch(StartOfRound __instance, out bool __state)
    {
        bool canLaunch = UpgradeRuntime.CanLaunch();
        __state = canLaunch && UpgradeRuntime.IsServer && UpgradeRuntime.Ready &&
                  __instance.inShipPhase && !__instance.beganLoadingNewLevel;
        return canLaunch;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    static void AfterLaunch(StartOfRound __instance, bool __state, bool __runOriginal)
    {
        // Begins the trip only if the original ran and actually started loading a level.
        if (__state && __runOriginal && __instance.beganLoadingNewLevel) UpgradeRuntime.BeginTrip(__instance);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Start")]
    static void Started(StartOfRound __instance) => UpgradeRuntime.MarkRoundStarted(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    static void Orbit() => UpgradeRuntime.CompleteTrip();

    [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    static void Quota() => UpgradeRuntime.NewQuota();

    /// <summary>
    /// Priority.Last applies the multiplier after other postfixes have set the day's rate.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetBuyingRateForDay))]
    static void Rate() => UpgradeRuntime.MultiplyBuyingRate();

    [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip))]
    static void Fired() => UpgradeRuntime.Fired();

    [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
    static void Save() => UpgradeRuntime.Save();
}
