/*
 * Adds Harmony transpilers to four game methods: battery use, the jetpack's per-frame update, and
 * the two teleporter coroutines. Each one passes the method's instruction stream to an
 * EquipmentUpgrades helper and returns what that helper gives back. Priority.Last makes these
 * transpilers run after any others with higher priority on the same methods.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrewUpgrades
{
    [HarmonyPatch(typeof(GrabbableObject), "UseItemBatteries")]
    internal static class EquipmentTriggerBatteryPatch
    {
        /// <summary>
        /// The true argument selects a Battery mode that is decided inside EquipmentUpgrades.
        /// </summary>
        [HarmonyPriority(Priority.Last), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentUpgrades.Battery(instructions, true);
    }

    [HarmonyPatch(typeof(JetpackItem), "Update")]
    internal static class EquipmentJetpackPatch
    {
        [HarmonyPriority(Priority.Last), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentUpgrades.Jetpack(instructions);
    }

    [HarmonyPatch]
    internal static class EquipmentNormalTeleporterPatch
    {
        /// <summary>
        /// beamUpPlayer is a coroutine whose body runs inside its enumerator's MoveNext, so the
        /// patch targets MoveNext rather than the method that starts the coroutine.
        /// </summary>
        static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(
            AccessTools.DeclaredMethod(typeof(ShipTeleporter), "beamUpPlayer"));
        [HarmonyPriority(Priority.Last), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentUpgrades.NormalTeleport(instructions);
    }

    [HarmonyPatch]
    internal static class EquipmentInverseTeleporterPatch
    {
        /// <summary>
        /// beamOutPlayer is also a coroutine, so its enumerator's MoveNext is patched, as for the
        /// normal teleporter.
        /// </summary>
        static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(
            AccessTools.DeclaredMethod(typeof(ShipTeleporter), "beamOutPlayer"));
        [HarmonyPriority(Priority.Last), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            EquipmentUpgrades.InverseTeleport(instructions);
    }
}
