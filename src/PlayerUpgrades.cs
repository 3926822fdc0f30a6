/*
 * Records IL patch failures in a shared list and supplies hooks that adjust carry weight, stamina,
 * sprint speed, crouch, ladder, slope and footstep values. Each hook returns the vanilla value
 * when its upgrade level is 0, which includes whenever the runtime is not Ready. The transpilers
 * on PlayerControllerB's Update, LateUpdate, Jump_performed and the two footstep methods find
 * specific field reads and float constants and queue a hook call after each match. The queued
 * calls are applied only when every pattern occurs the expected number of times; otherwise
 * PatchFailure logs the counts and the method stays unchanged. Per-level settings arrays are read
 * through At, which falls back on missing or non-finite entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CrewUpgrades
{
    internal static class PlayerUpgrades
    {
        /// <summary>
        /// Shared by every transpiler and read through the properties below. All access locks the
        /// list, and PatchFailures returns a snapshot copy.
        /// </summary>
        static readonly List<string> failures = new List<string>();

        public static string[] PatchFailures
        {
            get { lock (failures) return failures.ToArray(); }
        }

        public static bool HasPatchFailures
        {
            get { lock (failures) return failures.Count != 0; }
        }

        /// <summary>
        /// Stores the message in the failure list before logging it, so the failure is still
        /// recorded when no logger is set.
        /// </summary>
        internal static void PatchFailure(string method, string detail)
        {
            string message = method + ": " + detail + ". This patch was left unchanged.";
            lock (failures) failures.Add(message);
            UpgradeRuntime.Log?.LogError("Player/interaction IL compatibility failure: " + message);
        }

        /// <summary>
        /// Returns 0 while the runtime is not Ready, which makes every hook pass the vanilla value
        /// through.
        /// </summary>
        internal static int ActiveLevel(UpgradeKind kind) =>
            UpgradeRuntime.Ready ? UpgradeRuntime.Level(kind) : 0;

        /// <summary>
        /// Looks up the entry for a level, with index 0 meaning the base value. Example: values
        /// {100, 150} with level 1 gives 150; level 2, a negative level, a null array, NaN or
        /// infinity all give the fallback.
        /// </summary>
        internal static float At(float[] values, int level, float fallback)
        {
            if (values == null || level < 0 || level >= values.Length)
                return fallback;
            float v = values[level];
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        }

        // -------------------------------------------------- movement support --
        internal static float EffectiveWeight(float actual)
        {
            // Values at or below 1 pass through unchanged. Only the weight above 1 is scaled by
            // the clamped fraction. Example: actual 1.4 with fraction 0.5 gives 1 + 0.4 × 0.5 =
            // 1.2.
            int level = ActiveLevel(UpgradeKind.CarryWeight);
            if (level == 0)
                return actual;
            float fraction = Mathf.Clamp01(At(UpgradeRuntime.Settings.WeightFraction, level, 1f));
            return actual <= 1f ? actual : 1f + (actual - 1f) * fraction;
        }

        internal static float CapacitySprintSeconds(float original)
        {
            // Scales the sprintTime numerator by the configured base seconds relative to 11 and by
            // the level's capacity relative to the level-0 capacity. Example: original 11, seconds
            // 11, capacity 150 and base 100 give 11 × 1 × 1.5 = 16.5. Capacities are floored at 1
            // to keep the ratio finite.
            int level = ActiveLevel(UpgradeKind.Stamina);
            if (level == 0)
                return original;
            UpgradeSettings settings = UpgradeRuntime.Settings;
            float baseCapacity = Mathf.Max(1f, At(settings.StaminaCapacity, 0, 100f));
            float capacity = Mathf.Max(1f, At(settings.StaminaCapacity, level, baseCapacity));
            float seconds = settings.BaseSprintSeconds;
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
                seconds = 11f;
            return original * (seconds / 11f) * (capacity / baseCapacity);
        }

        internal static float StandingRecovery(float original)
        {
            // Receives sprintTime plus 4 and returns the value used as the divisor. It falls back
            // to that sum when the level has no entry, and the 0.01 floor keeps the divisor from
            // being zero.
            int level = ActiveLevel(UpgradeKind.Stamina);
            return level == 0 ? original :
                   Mathf.Max(0.01f, At(UpgradeRuntime.Settings.StandingRecoverySeconds, level, original));
        }

        internal static float WalkingRecovery(float original)
        {
            // Works like StandingRecovery, but for the sprintTime plus 9 sum.
            int level = ActiveLevel(UpgradeKind.Stamina);
            return level == 0 ? original :
                   Mathf.Max(0.01f, At(UpgradeRuntime.Settings.WalkingRecoverySeconds, level, original));
        }

        internal static float JumpCost(float original)
        {
            // Replaces the fixed 0.08 subtracted from sprintMeter on a jump. A missing entry keeps
            // 0.08, and the result is clamped to 0 through 1.
            int level = ActiveLevel(UpgradeKind.Stamina);
            return level == 0 ? original :
                   Mathf.Clamp01(At(UpgradeRuntime.Settings.JumpFraction, level, original));
        }

        internal static float SprintVelocity(float original, bool isSprinting)
        {
            // Scales sprintMultiplier only while isSprinting is true, before it multiplies the
            // movement vector. Example: multiplier 2.25 with SprintSpeed 1.2 gives 2.7.
            int level = ActiveLevel(UpgradeKind.Stamina);
            return level != 0 && isSprinting
                ? original * Mathf.Max(0.01f, At(UpgradeRuntime.Settings.SprintSpeed, level, 1f))
                : original;
        }

        internal static float SprintStop(float original)
        {
            // Replaces the 0.1 sprintMeter threshold with a single setting that does not vary by
            // level. The value is clamped to 0 through 0.99, and a non-finite setting keeps the
            // original.
            if (ActiveLevel(UpgradeKind.Stamina) == 0)
                return original;
            float threshold = UpgradeRuntime.Settings.SprintStopFraction;
            return float.IsNaN(threshold) || float.IsInfinity(threshold)
                ? original
                : Mathf.Clamp(threshold, 0f, 0.99f);
        }

        internal static float CrouchDivisor(float original)
        {
            // Divides the 1.5 crouch divisor by the multiplier, so a multiplier of 2 gives 0.75,
            // and crouched speed doubles relative to vanilla.
            int level = ActiveLevel(UpgradeKind.ActionTraining);
            return level == 0 ? original :
                   original / Mathf.Max(0.01f, At(UpgradeRuntime.Settings.CrouchMultiplier, level, 1f));
        }

        internal static float LadderSpeed(float original)
        {
            int level = ActiveLevel(UpgradeKind.ActionTraining);
            return level == 0 ? original :
                   original * Mathf.Max(0.01f, At(UpgradeRuntime.Settings.LadderMultiplier, level, 1f));
        }

        /// <summary>
        /// Only a slope that lowered the value is softened. The lost amount is scaled by retention:
        /// 0 removes the loss and 1 keeps it. Example: before 5, result 4 and retention 0.5 give
        /// 4.5.
        /// </summary>
        internal static float UphillResult(float result, float beforeSlope)
        {
            int level = ActiveLevel(UpgradeKind.ActionTraining);
            if (level == 0 || result >= beforeSlope)
                return result;
            float retention = Mathf.Clamp01(At(UpgradeRuntime.Settings.UphillPenalty, level, 1f));
            return beforeSlope + (result - beforeSlope) * retention;
        }

        /// <summary>
        /// Scales the 22 or 17 noise range handed to PlayAudibleNoise. The factor is floored at 0,
        /// so a range of 0 is possible.
        /// </summary>
        internal static float FootstepDistance(float original)
        {
            int level = ActiveLevel(UpgradeKind.ActionTraining);
            return level != 0 ? original * Mathf.Max(0f,
                At(UpgradeRuntime.Settings.FootstepRange, level, 1f)) : original;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static class MovementPatch
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert =
                    new Dictionary<int, List<CodeInstruction>>();
                int weight = 0;
                int crouch = 0;
                int ladder = 0;
                int sprint = 0;
                int slope = 0;
                int stop = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    // Only carryWeight reads made on this instance (directly after ldarg.0) are
                    // counted.
                    if (i > 0 && PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "carryWeight") &&
                        code[i - 1].opcode == OpCodes.Ldarg_0)
                    {
                        PlayerUpgradeIl.After(insert, i,
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "EffectiveWeight"));
                        weight++;
                    }

                    // The following Vector3 multiplication marks the sprintMultiplier read that
                    // scales movement, as opposed to other uses of the field.
                    if (i + 1 < code.Count &&
                        PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "sprintMultiplier") &&
                        PlayerUpgradeIl.Method(code[i + 1], typeof(Vector3), "op_Multiply"))
                    {
                        PlayerUpgradeIl.After(insert, i,
                            new CodeInstruction(OpCodes.Ldarg_0),
                            new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(
                                typeof(PlayerControllerB), "isSprinting")),
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "SprintVelocity"));
                        sprint++;
                    }

                    // A 0.1 directly after a sprintMeter read is the stop threshold. Both such
                    // comparisons get the same hook.
                    if (i > 0 && PlayerUpgradeIl.Float(code[i], 0.1f) &&
                        PlayerUpgradeIl.Field(code[i - 1], typeof(PlayerControllerB), "sprintMeter"))
                    {
                        PlayerUpgradeIl.After(insert, i, PlayerUpgradeIl.Call(
                            typeof(PlayerUpgrades), "SprintStop"));
                        stop++;
                    }

                    // The 1.5 must come three instructions after the isCrouching read and be
                    // followed by a division, which marks the crouch speed divisor.
                    if (i >= 3 && i + 2 < code.Count && PlayerUpgradeIl.Float(code[i], 1.5f) &&
                        PlayerUpgradeIl.Field(code[i - 3], typeof(PlayerControllerB), "isCrouching") &&
                        code[i + 1].opcode == OpCodes.Div)
                    {
                        PlayerUpgradeIl.After(insert, i,
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "CrouchDivisor"));
                        crouch++;
                    }

                    if (PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "climbSpeed"))
                    {
                        PlayerUpgradeIl.After(insert, i,
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "LadderSpeed"));
                        ladder++;
                    }

                    // Keep the two-argument Mathf.Max and reload the local read before the
                    // slope term; adding the penalty needs no new variable.
                    if (i >= 10 && PlayerUpgradeIl.Method(code[i], typeof(Mathf), "Max") &&
                        PlayerUpgradeIl.Float(code[i - 9], 0.8f) &&
                        PlayerUpgradeIl.Field(code[i - 5], typeof(PlayerControllerB), "slopeIntensity") &&
                        PlayerUpgradeIl.Field(code[i - 3], typeof(PlayerControllerB), "slopeModifier") &&
                        PlayerUpgradeIl.IsLocalLoad(code[i - 10]) && code[i - 1].opcode == OpCodes.Add)
                    {
                        // Mathf.Max has left the slope-adjusted result on the stack. The local
                        // loaded ten instructions earlier is reloaded and passed as beforeSlope,
                        // so UphillResult can measure how much the slope reduced the value.
                        PlayerUpgradeIl.After(insert, i,
                            new CodeInstruction(code[i - 10].opcode, code[i - 10].operand),
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "UphillResult"));
                        slope++;
                    }
                }

                // Every expected count must match exactly: three own-instance weight reads, two
                // stop thresholds, and one of each other pattern. A partial match leaves Update
                // unpatched.
                if (weight != 3 || crouch != 1 || ladder != 1 || sprint != 1 || slope != 1 || stop != 2)
                {
                    PlayerUpgrades.PatchFailure("PlayerControllerB.Update", string.Format(
                        "expected weight/crouch/ladder/sprint/slope/stop=3/1/1/1/1/2, found {0}/{1}/{2}/{3}/{4}/{5}",
                        weight, crouch, ladder, sprint, slope, stop));
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static class StaminaPatch
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert =
                    new Dictionary<int, List<CodeInstruction>>();
                int drain = 0;
                int standing = 0;
                int walking = 0;
                int weight = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    // Here any carryWeight read counts, with no check for ldarg.0, and exactly one
                    // is expected.
                    if (PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "carryWeight"))
                    {
                        PlayerUpgradeIl.After(insert, i,
                            PlayerUpgradeIl.Call(typeof(PlayerUpgrades), "EffectiveWeight"));
                        weight++;
                    }

                    if (PlayerUpgradeIl.Field(code[i], typeof(PlayerControllerB), "sprintTime") &&
                        i + 1 < code.Count)
                    {
                        // A sprintTime followed directly by a division is a drain quotient. Its
                        // numerator is scaled, and two such reads are expected.
                        if (code[i + 1].opcode == OpCodes.Div)
                        {
                            // Scaling the numerator scales the sprint capacity proportionally.
                            PlayerUpgradeIl.After(insert, i, PlayerUpgradeIl.Call(
                                typeof(PlayerUpgrades), "CapacitySprintSeconds"));
                            drain++;
                        }
                        else if (i + 3 < code.Count && code[i + 2].opcode == OpCodes.Add &&
                                 code[i + 3].opcode == OpCodes.Div)
                        {
                            // For the pattern sprintTime, constant, add, div, the hook is inserted
                            // after the add, so it receives the sum. Example: sprintTime 11 plus 4
                            // gives 15, which StandingRecovery replaces with the level's setting.
                            if (PlayerUpgradeIl.Float(code[i + 1], 4f))
                            {
                                PlayerUpgradeIl.After(insert, i + 2, PlayerUpgradeIl.Call(
                                    typeof(PlayerUpgrades), "StandingRecovery"));
                                standing++;
                            }
                            else if (PlayerUpgradeIl.Float(code[i + 1], 9f))
                            {
                                PlayerUpgradeIl.After(insert, i + 2, PlayerUpgradeIl.Call(
                                    typeof(PlayerUpgrades), "WalkingRecovery"));
                                walking++;
                            }
                        }
                    }
                }

                if (drain != 2 || standing != 1 || walking != 1 || weight != 1)
                {
                    PlayerUpgrades.PatchFailure("PlayerControllerB.LateUpdate", string.Format(
                        "expected drain/standing/walking/weight=2/1/1/1, found {0}/{1}/{2}/{3}",
                        drain, standing, walking, weight));
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        private static class JumpPatch
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert = new Dictionary<int, List<CodeInstruction>>();
                int found = 0;
                // Starting at 1 and stopping before the last instruction keeps both neighbours of
                // i in range.
                for (int i = 1; i + 1 < code.Count; i++)
                {
                    // The jump cost is the 0.08 pushed between the sprintMeter read and the
                    // subtraction.
                    if (PlayerUpgradeIl.Float(code[i], 0.08f) &&
                        PlayerUpgradeIl.Field(code[i - 1], typeof(PlayerControllerB), "sprintMeter") &&
                        code[i + 1].opcode == OpCodes.Sub)
                    {
                        PlayerUpgradeIl.After(insert, i, PlayerUpgradeIl.Call(
                            typeof(PlayerUpgrades), "JumpCost"));
                        found++;
                    }
                }
                if (found != 1)
                {
                    PlayerUpgrades.PatchFailure("PlayerControllerB.Jump_performed",
                        "expected one fixed jump cost, found " + found);
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }

        [HarmonyPatch]
        private static class FootstepPatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepLocal");
                yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepServer");
            }

            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                MethodBase __originalMethod)
            {
                List<CodeInstruction> code = PlayerUpgradeIl.Copy(instructions);
                Dictionary<int, List<CodeInstruction>> insert =
                    new Dictionary<int, List<CodeInstruction>>();
                int ranges = 0;
                // A 22 or 17 constant exactly five instructions before a PlayAudibleNoise call is
                // treated as that call's range argument.
                for (int i = 0; i + 5 < code.Count; i++)
                    if ((PlayerUpgradeIl.Float(code[i], 22f) || PlayerUpgradeIl.Float(code[i], 17f)) &&
                        PlayerUpgradeIl.Method(code[i + 5], typeof(RoundManager), "PlayAudibleNoise"))
                    {
                        PlayerUpgradeIl.After(insert, i, PlayerUpgradeIl.Call(
                            typeof(PlayerUpgrades), "FootstepDistance"));
                        ranges++;
                    }

                // The transpiler runs once per target method, and each method must contain exactly
                // two such ranges.
                if (ranges != 2)
                {
                    PlayerUpgrades.PatchFailure(__originalMethod.Name,
                        "expected two movement footstep ranges, found " + ranges);
                    return code;
                }
                return PlayerUpgradeIl.Apply(code, insert);
            }
        }
    }
}
