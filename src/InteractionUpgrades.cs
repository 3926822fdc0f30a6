/*
 * Lengthens the player's grab reach and shortens hold-to-interact times while the Interaction
 * upgrade level is nonzero. One transpiler passes the grabDistance read in BeginGrabObject and
 * SetHoverTipAndCurrentInteractTrigger through Reach. Another passes the timeToHold read in
 * ClickHoldInteraction through HoldDuration, together with the player's hoveringOverTrigger.
 * HoldDuration only scales triggers whose inspector-assigned listeners match a known target and
 * method pair whose category is enabled in settings. When a method does not contain exactly one
 * matching read, the failure is recorded and that method is left unpatched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace CrewUpgrades
{
    /// <summary>Reach and explicitly selected hold interactions.</summary>
    internal static class InteractionUpgrades
    {
        /// <summary>
        /// Adds the level's ReachBonus to the vanilla distance. The bonus is floored at 0, so a
        /// negative setting cannot shorten reach, and a missing entry adds 0. Example: original 3
        /// with bonus 1.5 gives 4.5.
        /// </summary>
        internal static float Reach(float original)
        {
            int level = PlayerUpgrades.ActiveLevel(UpgradeKind.Interaction);
            return level == 0 ? original :
                   original + Mathf.Max(0f, PlayerUpgrades.At(UpgradeRuntime.Settings.ReachBonus, level, 0f));
        }

        /// <summary>
        /// Multiplies the vanilla hold time by the level's HoldDuration entry. A missing entry
        /// falls back to 1, and the multiplier is floored at 0.01, so the hold never reaches zero.
        /// Example: 2 seconds times 0.5 gives 1 second.
        /// </summary>
        internal static float HoldDuration(float original, InteractTrigger trigger)
        {
            int level = PlayerUpgrades.ActiveLevel(UpgradeKind.Interaction);
            // A non-positive hold time is already instant, so there is nothing to scale.
            if (level == 0 || original <= 0f || trigger == null)
                return original;

            int category = AllowedCategory(trigger);
            bool[] categories = UpgradeRuntime.Settings.HoldCategories;
            // The category is an index into the enabled-flags array. An unmatched trigger (-1), an
            // index past the array's end, or a disabled flag all keep the vanilla time.
            if (category < 0 || categories == null || category >= categories.Length || !categories[category])
                return original;
            return original * Mathf.Max(0.01f,
                PlayerUpgrades.At(UpgradeRuntime.Settings.HoldDuration, level, 1f));
        }

        /// <summary>
        /// The onInteract listeners decide the category first; onInteractEarly is only consulted
        /// when onInteract has no match.
        /// </summary>
        internal static int AllowedCategory(InteractTrigger trigger)
        {
            int normal = EventCategory(trigger.onInteract);
            return normal >= 0 ? normal : EventCategory(trigger.onInteractEarly);
        }

        /// <summary>
        /// Scans only the event's persistent, inspector-assigned listeners in order and returns the
        /// category of the first recognised target and method pair, or -1 when none match.
        /// </summary>
        private static int EventCategory(UnityEventBase action)
        {
            if (action == null)
                return -1;
            for (int i = 0; i < action.GetPersistentEventCount(); i++)
            {
                UnityEngine.Object target = action.GetPersistentTarget(i);
                string method = action.GetPersistentMethodName(i);
                if (target is EntranceTeleport && method == "TeleportPlayer") return 0;
                // A locked door does not return; the loop continues, so a later listener can still
                // match. Only an unlocked door yields category 1.
                if (target is DoorLock door && method == "OpenOrCloseDoor") { if (!door.isLocked) return 1; continue; }
                if (target is SteamValveHazard && method == "FixValve") return 2;
                if (target is StartMatchLever && method == "PullLever") return 3;
                if (target is UnlockableSuit && method == "SwitchSuitToThis") return 4;
                if (target is PlaceableObjectsSurface && method == "PlaceObject") return 5;
                if (target is BeltBagItem && method == "TryCheckBagContents") return 6;
                // A vehicle listener with any other method name falls through to the next
                // listener.
                if (target is VehicleController)
                {
                    if (method == "TakeControlOfVehicle" || method == "SetPassengerInCar") return 7;
                    if (method == "RemoveKeyFromIgnition") return 8;
                    if (method == "ToggleHoodOpenLocalClient") return 9;
                }
            }
            return -1;
        }

        [HarmonyPatch]
        private static class ReachPatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
                yield return AccessTools.Method(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
            }

            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                MethodBase __originalMethod)
            {
                // Insertions are collected by instruction index and applied only after the count
                // check, so a mismatch returns the instructions without any added calls.
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert =
                    new Dictionary<int, List<CodeInstruction>>();
                int reads = 0;
                for (int i = 0; i < code.Count; i++)
                    if (PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "grabDistance"))
                    {
                        // No extra IL locals: addition can safely recompute the vanilla value.
                        PlayerUpgradeIl.After(insert, i, PlayerUpgradeIl.Call(
                            typeof(InteractionUpgrades), "Reach"));
                        reads++;
                    }

                // Each target method must read grabDistance exactly once. Zero or several reads
                // mean the method does not have the expected shape.
                if (reads != 1)
                {
                    PlayerUpgrades.PatchFailure(__originalMethod.Name,
                        "expected one ordinary reach read, found " + reads);
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ClickHoldInteraction")]
        private static class HoldPatch
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert =
                    new Dictionary<int, List<CodeInstruction>>();
                int reads = 0;
                for (int i = 0; i < code.Count; i++)
                    if (PlayerUpgradeIl.Field(code[i], typeof(InteractTrigger), "timeToHold"))
                    {
                        // After the timeToHold value, this pushes the player's
                        // hoveringOverTrigger. HoldDuration then consumes both the float and the
                        // trigger and leaves one float.
                        PlayerUpgradeIl.After(insert, i,
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(
                                typeof(PlayerControllerB), "hoveringOverTrigger")),
                            PlayerUpgradeIl.Call(typeof(InteractionUpgrades), "HoldDuration"));
                        reads++;
                    }

                if (reads != 1)
                {
                    PlayerUpgrades.PatchFailure("PlayerControllerB.ClickHoldInteraction",
                        "expected one hold duration read, found " + reads);
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }
    }
}
