/*
 * Boots the mod and applies its upgrades to game code. Awake reads the config file, hands the
 * parsed settings to UpgradeRuntime, and applies every Harmony patch in the assembly, undoing all
 * of them if the player or equipment IL checks recorded a failure. CrewRuntimeHost then keeps a
 * persistent CrewDriver object alive across scene loads, and the driver's Update ticks the runtime
 * every frame and, once, runs a delayed strength-hook setup. EquipmentUpgrades supplies transpiler
 * helpers that must find exactly one IL site per feature and insert a call to a level-scaling
 * method there. A site found zero or several times is logged, and that method is left as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CrewUpgrades;

[BepInPlugin(Guid, "Crew Upgrades", Version)]
public sealed class CrewPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id, so UnpatchSelf removes only patches made under this
    /// id.
    /// </summary>
    public const string Guid = "Evrovia.CrewUpgrades";
    public const string Version = "0.1.0";

    private void Awake()
    {
        // Declared outside the try so the catch block can undo patches; it stays null if the
        // failure happens before patching starts.
        Harmony harmony = null;
        try
        {
            // The second argument saves the file at once, so a missing config file is created with
            // its defaults on first launch.
            ConfigFile file = new ConfigFile(Path.Combine(Paths.ConfigPath, "CrewUpgrades.cfg"), true);
            UpgradeRuntime.Initialize(Logger, new UpgradeConfig(file).Read());
            // Read once at startup and copied into a static, so changing the entry later has no
            // effect until the next launch.
            UpgradeTerminal.Chinese = file.Bind("Local UI", "Chinese", true,
                "Chinese terminal text. Local preference; not synchronized. Set false for English.").Value;

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(CrewPlugin).Assembly);
            // Transpilers that cannot find their IL site leave the method as it was and record the
            // problem instead of throwing, so failures are collected here after PatchAll and
            // turned into one hard failure.
            if (PlayerUpgrades.HasPatchFailures || EquipmentUpgrades.HasPatchFailures)
            {
                harmony.UnpatchSelf();
                throw new InvalidOperationException(
                    "Game IL compatibility checks failed. See the exact player/equipment patch errors above.");
            }
            // Runs here and again from TickOptionalHooks about four seconds later.
            StrengthUpgrades.Initialize(harmony);
            CrewRuntimeHost.Initialize(harmony);
            Logger.LogInfo("CrewUpgrades 0.1.0 initialized. Config: CrewUpgrades.cfg. Terminal: upgrades.");
        }
        catch (Exception e)
        {
            // Also runs when the compatibility check has already unpatched, so UnpatchSelf can be
            // called twice on this path.
            harmony?.UnpatchSelf();
            Logger.LogError("CrewUpgrades initialization failed: " + e);
            // Disabling the plugin component keeps the failed mod out of the frame loop.
            enabled = false;
        }
    }
}

/// <summary>
/// Owns the lifetime of the per-frame driver: it rebuilds the driver whenever it is missing and
/// tears everything down once the application starts quitting.
/// </summary>
internal static class CrewRuntimeHost
{
    private static bool initialized;
    private static bool quitting;
    private static Harmony harmony;
    private static CrewDriver driver;
    private static bool optionalHooksReady;
    /// <summary>
    /// Real-time deadline in seconds after which TickOptionalHooks runs its one deferred setup.
    /// </summary>
    private static float optionalHooksAfter;

    /// <summary>
    /// Calls after the first do nothing, so the event handlers are subscribed only once.
    /// </summary>
    internal static void Initialize(Harmony patches)
    {
        if (initialized) return;
        initialized = true;
        harmony = patches;
        // Uses realtimeSinceStartup, so the four-second delay is unaffected by timeScale or
        // pauses.
        optionalHooksAfter = Time.realtimeSinceStartup + 4f;
        SceneManager.sceneLoaded += SceneLoaded;
        // Checking before every rendered frame recreates the driver soon after anything destroys
        // it, not only on scene loads.
        Application.onBeforeRender += Ensure;
        Application.quitting += Shutdown;
        Ensure();
    }

    private static void SceneLoaded(Scene scene, LoadSceneMode mode) { Ensure(); }

    /// <summary>
    /// driver != null uses Unity's overloaded comparison, so a destroyed driver counts as null and
    /// a new host object is created.
    /// </summary>
    private static void Ensure()
    {
        // Once quitting is set, no new host is created during shutdown.
        if (quitting || driver != null) return;
        GameObject host = new GameObject("CrewUpgrades.Runtime");
        UnityEngine.Object.DontDestroyOnLoad(host);
        driver = host.AddComponent<CrewDriver>();
    }

    internal static void TickOptionalHooks()
    {
        // Runs at most once, and only after the delay set in Initialize has passed.
        if (optionalHooksReady || Time.realtimeSinceStartup < optionalHooksAfter) return;
        optionalHooksReady = true;
        StrengthUpgrades.Initialize(harmony);
    }

    private static void Shutdown()
    {
        // Set first so an Ensure call that fires during teardown cannot create a new driver.
        quitting = true;
        SceneManager.sceneLoaded -= SceneLoaded;
        Application.onBeforeRender -= Ensure;
        Application.quitting -= Shutdown;
        UpgradeRuntime.Shutdown();
        harmony?.UnpatchSelf();
    }
}

/// <summary>
/// The only per-frame entry point for the mod; its host object survives scene changes through
/// DontDestroyOnLoad.
/// </summary>
public sealed class CrewDriver : MonoBehaviour
{
    /// <summary>
    /// The deferred hook check runs before the runtime tick in each frame.
    /// </summary>
    private void Update()
    {
        CrewRuntimeHost.TickOptionalHooks();
        UpgradeRuntime.Tick();
    }
}

// ==================== Equipment Upgrades ====================

[HarmonyPatch(typeof(GrabbableObject), "Update")]
internal static class EquipmentContinuousBatteryPatch
{
    /// <summary>
    /// Priority.Last makes this transpiler run after other patches on GrabbableObject.Update, so it
    /// searches the IL as they left it.
    /// </summary>
    [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    { return EquipmentUpgrades.Battery(instructions, false); }
}

/// <summary>
/// Level-dependent equipment scaling and the IL matchers that insert it; each scaling method
/// returns its input unchanged at level 0.
/// </summary>
internal static class EquipmentUpgrades
{
    /// <summary>
    /// Written by transpilers and read by the plugin during startup, so every access takes the same
    /// lock.
    /// </summary>
    private static readonly List<string> failures = new List<string>();
    internal static string[] PatchFailures { get { lock (failures) return failures.ToArray(); } }
    internal static bool HasPatchFailures { get { lock (failures) return failures.Count > 0; } }
    internal static void Failure(string patch, string reason)
    {
        string text = patch + ": " + reason + ". Original instructions retained.";
        lock (failures) failures.Add(text);
        UpgradeRuntime.Log?.LogError("Equipment IL compatibility failure: " + text);
    }
    /// <summary>
    /// Returns the fallback for a null table, an out-of-range level, or a NaN or infinite entry.
    /// </summary>
    private static float At(float[] values, int level, float fallback)
    {
        if (values == null || level < 0 || level >= values.Length) return fallback;
        float value = values[level];
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;
    }
    private static int Level() { return UpgradeRuntime.Level(UpgradeKind.Equipment); }

    /// <summary>
    /// Inserted right after the batteryUsage load that feeds a division, so it scales the divisor:
    /// with BatteryLifetime 1.4 at level 2, a usage of 100 becomes 140 and the charge drains 1.4
    /// times slower.
    /// </summary>
    internal static float ContinuousBatteryDuration(float original)
    {
        int level = Level();
        return level == 0 ? original : original * At(UpgradeRuntime.Settings.BatteryLifetime, level, 1f);
    }
    /// <summary>
    /// Cost is divided by the lifetime factor, floored at 0.01 to avoid dividing by zero: at level
    /// 5 with factor 2, a cost of 0.5 becomes 0.25.
    /// </summary>
    internal static float TriggerBatteryCost(float original)
    {
        int level = Level();
        return level == 0 ? original : original / Math.Max(0.01f, At(UpgradeRuntime.Settings.BatteryLifetime, level, 1f));
    }
    internal static float Acceleration(float original)
    {
        int level = Level();
        return level == 0 ? original : original * At(UpgradeRuntime.Settings.JetAcceleration, level, 1f);
    }
    internal static float PropulsionCap(float original)
    {
        int level = Level();
        return level == 0 ? original : original * At(UpgradeRuntime.Settings.JetCap, level, 1f);
    }
    /// <summary>
    /// Replaces the 500 constant passed to Mathf.Clamp but never lowers it: with JetCap 1.25, 400 ×
    /// 1.25 = 500, so the cap stays 500; a factor of 1.5 raises it to 600.
    /// </summary>
    internal static float PowerCap(float original)
    {
        int level = Level();
        return level == 0 ? original : Math.Max(original, 400f * At(UpgradeRuntime.Settings.JetCap, level, 1f));
    }
    internal static float NormalTeleportWait(float original)
    {
        int level = Level();
        return level == 0 ? original : At(UpgradeRuntime.Settings.NormalTeleportWait, level, original);
    }
    /// <summary>
    /// The inverse teleport waits five one-second passes, so the configured total is split into
    /// five: level 3 gives 3.5 / 5 = 0.7 s per pass. The fallback original × 5 / 5 leaves the step
    /// unchanged.
    /// </summary>
    internal static float InverseTeleportStep(float original)
    {
        int level = Level();
        return level == 0 ? original : At(UpgradeRuntime.Settings.InverseTeleportWait, level, original * 5f) / 5f;
    }

    internal static bool Field(CodeInstruction code, Type type, string name)
    {
        return code.opcode == OpCodes.Ldfld && code.operand is FieldInfo f &&
               f.DeclaringType == type && f.Name == name;
    }
    /// <summary>
    /// Compares with a tolerance of 1e-6 rather than exact equality.
    /// </summary>
    internal static bool Float(CodeInstruction code, float value)
    {
        return code.opcode == OpCodes.Ldc_R4 && code.operand is float actual && Math.Abs(actual - value) < .000001f;
    }
    internal static bool Method(CodeInstruction code, Type type, string name)
    {
        return (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) &&
               code.operand is MethodInfo m && m.DeclaringType == type && m.Name == name;
    }
    /// <summary>
    /// Matches only the single-float WaitForSeconds constructor, so the float just before it is the
    /// wait length.
    /// </summary>
    internal static bool WaitConstructor(CodeInstruction code)
    {
        return code.opcode == OpCodes.Newobj && code.operand is ConstructorInfo c &&
               c.DeclaringType == typeof(WaitForSeconds) && c.GetParameters().Length == 1 &&
               c.GetParameters()[0].ParameterType == typeof(float);
    }
    /// <summary>
    /// Each instruction is copied, so edits to the list never change the instruction objects
    /// Harmony passed in.
    /// </summary>
    internal static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> source)
    { return source.Select(c => new CodeInstruction(c)).ToList(); }
    /// <summary>
    /// NonPublic is needed because the scaling methods are internal.
    /// </summary>
    internal static CodeInstruction Call(string name)
    {
        return new CodeInstruction(OpCodes.Call,
            typeof(EquipmentUpgrades).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
    }

    /// <summary>
    /// The same matcher serves both cases: the continuous path looks for batteryUsage followed by
    /// div, the trigger path for batteryUsage followed by sub.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Battery(IEnumerable<CodeInstruction> source, bool trigger)
    {
        List<CodeInstruction> list = Copy(source);
        List<int> divisions = new List<int>();
        // Starts at 1 and stops one early so the instructions on both sides of i always exist.
        for (int i = 1; i < list.Count - 1; i++)
            if (Field(list[i - 1], typeof(GrabbableObject), "itemProperties") && Field(list[i], typeof(Item), "batteryUsage") &&
                list[i + 1].opcode == (trigger ? OpCodes.Sub : OpCodes.Div))
                divisions.Add(i);
        // Zero or several matches mean the IL shape is not the expected one, so the unmodified
        // copy is returned and a failure is recorded.
        if (divisions.Count != 1)
        { Failure(trigger ? "UseItemBatteries" : "GrabbableObject.Update", "expected one original battery usage calculation, found " + divisions.Count); return list; }
        // Inserted between the batteryUsage load and the div or sub, so the helper consumes the
        // loaded value and pushes the scaled one.
        list.Insert(divisions[0] + 1, Call(trigger ? "TriggerBatteryCost" : "ContinuousBatteryDuration"));
        return list;
    }

    internal static IEnumerable<CodeInstruction> Jetpack(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> list = Copy(source);
        List<int> acceleration = new List<int>(), powerCap = new List<int>(), propulsionCap = new List<int>();
        // All three sites are searched in one pass, and each must occur exactly once before
        // anything is inserted.
        for (int i = 0; i < list.Count - 1; i++)
        {
            if (Field(list[i], typeof(JetpackItem), "jetpackAcceleration") && list[i + 1].opcode == OpCodes.Mul) acceleration.Add(i);
            if (Float(list[i], 500f) && Method(list[i + 1], typeof(Mathf), "Clamp")) powerCap.Add(i);
            if (Float(list[i], 400f) && Method(list[i + 1], typeof(Vector3), "ClampMagnitude")) propulsionCap.Add(i);
        }
        if (acceleration.Count != 1 || powerCap.Count != 1 || propulsionCap.Count != 1)
        { Failure("JetpackItem.Update", "expected acceleration/power/output sites 1/1/1, found " + acceleration.Count + "/" + powerCap.Count + "/" + propulsionCap.Count); return list; }
        // Insertions go from the highest index down so each earlier index still points at its
        // instruction.
        foreach (KeyValuePair<int, string> pair in new[] {
            new KeyValuePair<int, string>(acceleration[0], "Acceleration"),
            new KeyValuePair<int, string>(powerCap[0], "PowerCap"),
            new KeyValuePair<int, string>(propulsionCap[0], "PropulsionCap")
        }.OrderByDescending(x => x.Key))
            list.Insert(pair.Key + 1, Call(pair.Value));
        return list;
    }

    internal static IEnumerable<CodeInstruction> NormalTeleport(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> list = Copy(source);
        List<int> wait = new List<int>();
        // A 3-second wait counts only when a "Teleport A" string load appears within the eight
        // instructions before it.
        for (int i = 0; i < list.Count - 1; i++)
            if (Float(list[i], 3f) && WaitConstructor(list[i + 1]))
                for (int j = Math.Max(0, i - 8); j < i; j++)
                    if (list[j].opcode == OpCodes.Ldstr && object.Equals(list[j].operand, "Teleport A")) { wait.Add(i); break; }
        if (wait.Count != 1) { Failure("ShipTeleporter.beamUpPlayer.MoveNext", "expected one Teleport A wait, found " + wait.Count); return list; }
        list.Insert(wait[0] + 1, Call("NormalTeleportWait"));
        return list;
    }

    /// <summary>
    /// Requires exactly one 1-second WaitForSeconds and a loop bound of 5 with blt or blt.s, since
    /// InverseTeleportStep assumes five passes.
    /// </summary>
    internal static IEnumerable<CodeInstruction> InverseTeleport(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> list = Copy(source);
        List<int> oneSecond = new List<int>(); bool five = false;
        for (int i = 0; i < list.Count - 1; i++)
        {
            if (Float(list[i], 1f) && WaitConstructor(list[i + 1])) oneSecond.Add(i);
            if (list[i].opcode == OpCodes.Ldc_I4_5 && (list[i + 1].opcode == OpCodes.Blt || list[i + 1].opcode == OpCodes.Blt_S)) five = true;
        }
        if (oneSecond.Count != 1 || !five) { Failure("ShipTeleporter.beamOutPlayer.MoveNext", "expected one1-second wait in the unchanged five-pass loop"); return list; }
        list.Insert(oneSecond[0] + 1, Call("InverseTeleportStep"));
        return list;
    }
}
