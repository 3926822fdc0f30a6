/*
 * Patches melee hit methods of vanilla weapons and optional modded ones so that the local player's
 * enemy contacts can be boosted. A Harmony prefix pushes a per-thread AttackScope holding the
 * weapon, settings and strength level. The transpiler redirects the weapon's hit call to a static
 * wrapper with the same parameters, and a finalizer pops the scope even when the original method
 * throws. The wrappers read the current scope, compute one force per enemy per scope, and remember
 * whether that hit landed. Initialize must run before hooked attacks can be boosted; Reset
 * discards any scopes still on the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CrewUpgrades
{
    // When a strength tier is unlocked, the local player's melee contacts deal extra damage, with a chance of a
    // critical hit. Each enemy is damaged at most once per attack; other attackers remain on the base path.
    public static class StrengthUpgrades
    {
        /// <summary>
        /// The exact five-argument IHittable.Hit overload that RewriteContacts searches for. The
        /// wrapper takes the target as its first parameter, so the receiver already on the stack
        /// becomes that argument.
        /// </summary>
        private static readonly MethodInfo InterfaceHit = AccessTools.Method(typeof(IHittable), "Hit", new Type[]
        {
            typeof(int), typeof(Vector3), typeof(PlayerControllerB), typeof(bool), typeof(int)
        });
        private static readonly MethodInfo EnemyHit = AccessTools.Method(typeof(EnemyAI), "HitEnemyOnLocalClient", new Type[]
        {
            typeof(int), typeof(Vector3), typeof(PlayerControllerB), typeof(bool), typeof(int)
        });
        /// <summary>
        /// Wrappers are resolved by name, so renaming HitTarget or HitGloveEnemy makes these null
        /// and breaks the rewrite.
        /// </summary>
        private static readonly MethodInfo InterfaceWrapper = AccessTools.Method(typeof(StrengthUpgrades), "HitTarget");
        private static readonly MethodInfo EnemyWrapper = AccessTools.Method(typeof(StrengthUpgrades), "HitGloveEnemy");
        /// <summary>
        /// Records patched methods so repeated Initialize calls do not patch twice; it is only
        /// accessed under its own lock.
        /// </summary>
        private static readonly HashSet<MethodBase> Installed = new HashSet<MethodBase>();

        /// <summary>
        /// Top of a chain of nested scopes, one per active patched call on this thread; null
        /// outside any attack.
        /// </summary>
        [ThreadStatic] private static AttackScope current;
        /// <summary>
        /// Yields values in [0,1) for crit rolls; ComputeForce receives it as a parameter rather
        /// than reading it directly.
        /// </summary>
        internal static Func<double> Draw = NextDraw;

        internal sealed class AttackScope
        {
            /// <summary>
            /// The enclosing scope, restored by EndAttack when this attack finishes.
            /// </summary>
            internal readonly AttackScope Parent;
            internal readonly GrabbableObject Weapon;
            internal readonly UpgradeSettings Settings;
            internal readonly int Level;
            /// <summary>
            /// One entry per enemy for the lifetime of this attack, compared by object identity
            /// through the comparer.
            /// </summary>
            internal readonly Dictionary<EnemyAI, HitEntry> Hits = new Dictionary<EnemyAI, HitEntry>(EnemyReferenceComparer.Instance);

            internal AttackScope(AttackScope parent, GrabbableObject weapon, UpgradeSettings settings, int level)
            {
                Parent = parent;
                Weapon = weapon;
                Settings = settings;
                Level = level;
            }
        }
        /// <summary>
        /// Force is fixed at first contact; Accepted becomes true once a boosted hit has been
        /// delivered.
        /// </summary>
        internal sealed class HitEntry { internal int Force; internal bool Accepted; }
        private sealed class EnemyReferenceComparer : IEqualityComparer<EnemyAI>
        {
            internal static readonly EnemyReferenceComparer Instance = new EnemyReferenceComparer();
            public bool Equals(EnemyAI first, EnemyAI second) { return ReferenceEquals(first, second); }
            /// <summary>
            /// Identity hash that stays consistent with ReferenceEquals whatever the type's own
            /// GetHashCode does.
            /// </summary>
            public int GetHashCode(EnemyAI value) { return RuntimeHelpers.GetHashCode(value); }
        }
        /// <summary>
        /// System.Random is not thread-safe, so every draw goes through this lock.
        /// </summary>
        private static readonly object RandomGate = new object();
        private static readonly System.Random Random = new System.Random();

        public static void Initialize(Harmony harmony)
        {
            if (harmony == null) { throw new ArgumentNullException(nameof(harmony)); }
            // Shovel and knife are required, so a signature mismatch or patch failure throws out
            // of Initialize.
            Install(harmony, typeof(Shovel), "HitShovel", typeof(bool), false, true);
            Install(harmony, typeof(KnifeItem), "HitKnife", typeof(bool), false, true);
            // Both spellings of the assembly name are tried; any assembly that is not loaded is
            // skipped.
            InstallOptional(harmony, "PiggyVarietyMod", "PiggyVarietyMod.Patches.AxeItem", "HitAxe");
            InstallOptional(harmony, "PiggysVarietyMod", "PiggyVarietyMod.Patches.AxeItem", "HitAxe");
            string[] usualScrapTypes = {
                "AntiqueSwordScript", "CandyDispenserScript", "CrowbarScript", "FireAxeScript",
                "SizableScissorsScript", "SledgehammerScript"
            };
            foreach (string item in usualScrapTypes)
            {
                InstallOptional(harmony, "UsualScrap", "UsualScrap.Behaviors." + item, "HitMeleeWeapon");
            }
            Type glove = FindType("LCGoldScrapMod", "GoldenGloveScript");
            if (glove != null)
            {
                // The glove hook takes a RaycastHit and uses the enemy-call rewrite; it is
                // optional, so failures only log.
                Install(harmony, glove, "CollideWhileExtending", typeof(RaycastHit), true, false);
            }
        }

        /// <summary>
        /// Drops the whole chain at once, including any enclosing scopes.
        /// </summary>
        public static void Reset() { current = null; }

        private static void InstallOptional(Harmony harmony, string assembly, string type, string method)
        {
            Type implementation = FindType(assembly, type);
            if (implementation != null) { Install(harmony, implementation, method, typeof(bool), false, false); }
        }

        private static Type FindType(string assemblyName, string typeName)
        {
            // Matches assembly names case-insensitively and returns the first match that defines
            // the type, or null if none does.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(candidate => string.Equals(candidate.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                .Select(candidate => candidate.GetType(typeName, false))
                .FirstOrDefault(found => found != null);
        }

        private static void Install(Harmony harmony, Type type, string name, Type argument, bool glove, bool required)
        {
            // Only a method declared on this exact type with a single parameter of the given type
            // qualifies; inherited overrides are not found.
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argument }, null);
            // The prefix binds __instance as GrabbableObject and the finalizer assumes a void
            // method, so any other shape is rejected.
            if (method == null || method.ReturnType != typeof(void) || !typeof(GrabbableObject).IsAssignableFrom(type))
            {
                string warning = "Melee upgrade hook does not match " + type.FullName + "." + name;
                if (required) { throw new InvalidOperationException(warning); }
                UpgradeRuntime.Log?.LogWarning(warning + "; this optional weapon remains unmodified.");
                return;
            }

            // The check and the patch happen together under the lock. The method is recorded only
            // after a successful patch, so a failed optional hook is tried again on a later call.
            lock (Installed)
            {
                if (Installed.Contains(method)) { return; }
                try
                {
                    // Running the transpiler last lets it see other patches' output. If it throws
                    // because the call-site count is off, the patch fails, and the required or
                    // optional rule below decides the outcome.
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(StrengthUpgrades), "BeginAttack")),
                        transpiler: new HarmonyMethod(AccessTools.Method(typeof(StrengthUpgrades),
                            glove ? "RewriteGloveContact" : "RewriteMeleeContact")) { priority = Priority.Last },
                        finalizer: new HarmonyMethod(AccessTools.Method(typeof(StrengthUpgrades), "EndAttack")));
                    Installed.Add(method);
                    UpgradeRuntime.Log?.LogInfo("Strength contact hook: " + type.FullName + "." + name);
                }
                catch (Exception exception)
                {
                    if (required) { throw; }
                    UpgradeRuntime.Log?.LogError("Strength contact hook failed for " + type.FullName + "." + name +
                        "; upgrade support for this weapon is unavailable: " + exception);
                }
            }
        }

        /// <summary>
        /// The scope is pushed even at level 0, and CanUpgrade then declines. With a null instance
        /// no scope is pushed, so EndAttack leaves current alone.
        /// </summary>
        internal static void BeginAttack(GrabbableObject __instance, out AttackScope __state)
        {
            __state = null;
            if (__instance == null) { return; }
            int level = UpgradeRuntime.Ready ? UpgradeRuntime.Level(UpgradeKind.Strength) : 0;
            __state = new AttackScope(current, __instance, UpgradeRuntime.Settings, level);
            current = __state;
        }

        /// <summary>
        /// Returning __exception unchanged keeps Harmony rethrowing the original error, or none at
        /// all.
        /// </summary>
        internal static Exception EndAttack(Exception __exception, AttackScope __state)
        {
            if (__state != null) { current = __state.Parent; }
            return __exception;
        }

        internal static IEnumerable<CodeInstruction> RewriteMeleeContact(IEnumerable<CodeInstruction> instructions)
        {
            return RewriteContacts(instructions, false);
        }

        internal static IEnumerable<CodeInstruction> RewriteGloveContact(IEnumerable<CodeInstruction> instructions)
        {
            return RewriteContacts(instructions, true);
        }

        private static IEnumerable<CodeInstruction> RewriteContacts(IEnumerable<CodeInstruction> instructions, bool glove)
        {
            // Works on copies of the incoming instructions and rewrites them in place.
            List<CodeInstruction> output = instructions.Select(instruction => new CodeInstruction(instruction)).ToList();
            int interfaceCalls = 0;
            int enemyCalls = 0;
            foreach (CodeInstruction instruction in output)
            {
                // Calls matches both call and callvirt; a static call is used because the wrapper
                // is static.
                if (instruction.Calls(InterfaceHit))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = InterfaceWrapper;
                    interfaceCalls++;
                }
                else if (glove && instruction.Calls(EnemyHit))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = EnemyWrapper;
                    enemyCalls++;
                }
            }
            // Melee hooks need at least one interface hit and the glove needs exactly one enemy
            // hit; otherwise patching is refused.
            if ((!glove && interfaceCalls == 0) || (glove && enemyCalls != 1))
            {
                throw new InvalidOperationException("Audited melee contact call site changed; refusing a broad damage patch.");
            }
            return output;
        }

        public static bool HitTarget(IHittable target, int force, Vector3 direction, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            EnemyAICollisionDetect collider = target as EnemyAICollisionDetect;
            // Targets that are not enemy colliders, grounded-only colliders that do not always
            // allow hitting, and ineligible attacks keep the original force.
            if (collider == null || (collider.onlyCollideWhenGrounded && !collider.alwaysAllowHitting) ||
                !CanUpgrade(collider.mainScript, force, playerWhoHit))
            {
                return target.Hit(force, direction, playerWhoHit, playHitSFX, hitID);
            }
            HitEntry entry = Contact(collider.mainScript, force);
            // A later contact with an enemy already hit this attack reports success without
            // damaging it again.
            if (entry.Accepted) { return true; }
            // If the first hit was rejected, Accepted stays false and the next contact retries
            // with the same stored force.
            bool accepted = target.Hit(entry.Force, direction, playerWhoHit, playHitSFX, hitID);
            entry.Accepted = accepted;
            return accepted;
        }

        public static void HitGloveEnemy(EnemyAI target, int force, Vector3 direction, PlayerControllerB playerWhoHit,
            bool playHitSFX, int hitID)
        {
            if (!CanUpgrade(target, force, playerWhoHit))
            {
                target.HitEnemyOnLocalClient(force, direction, playerWhoHit, playHitSFX, hitID);
                return;
            }
            HitEntry entry = Contact(target, force);
            // HitEnemyOnLocalClient returns nothing, so any delivered glove hit counts as
            // accepted.
            if (entry.Accepted) { return; }
            target.HitEnemyOnLocalClient(entry.Force, direction, playerWhoHit, playHitSFX, hitID);
            entry.Accepted = true;
        }

        private static bool CanUpgrade(EnemyAI target, int force, PlayerControllerB attacker)
        {
            // Only live enemies, positive force and the living local player inside a scope with a
            // positive level qualify.
            if (current == null || current.Level <= 0 || current.Settings == null || target == null ||
                target.isEnemyDead || force <= 0 || attacker == null || !UpgradeRuntime.Ready) { return false; }
            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager != null && manager.localPlayerController == attacker && !attacker.isPlayerDead;
        }

        private static HitEntry Contact(EnemyAI target, int originalForce)
        {
            HitEntry entry;
            // The crit roll therefore happens once per enemy per attack, not once per collider
            // touched.
            if (!current.Hits.TryGetValue(target, out entry))
            {
                entry = new HitEntry
                {
                    Force = ComputeForce(originalForce, current.Settings, current.Level, Draw)
                };
                current.Hits.Add(target, entry);
            }
            return entry;
        }

        /// <summary>
        /// Example: force 1, bonus 2, chance 0.25, draw 0.1 and multiplier 1.5 give 3 × 1.5 = 4.5,
        /// which rounds away from zero to 5; without the crit the result is 3.
        /// </summary>
        internal static int ComputeForce(int force, UpgradeSettings settings, int level, Func<double> draw)
        {
            if (force <= 0 || settings == null || level <= 0) { return force; }
            // Negative bonuses count as zero; a missing entry for this level gives no bonus and no
            // crit chance.
            int bonus = Math.Max(0, At(settings.MeleeBonus, level, 0));
            double amount = force + bonus;
            float chance = At(settings.CritChance, level, 0f);
            if (float.IsNaN(chance) || float.IsInfinity(chance)) { chance = 0f; }
            chance = Math.Max(0f, Math.Min(1f, chance));
            if (chance > 0f && draw() < chance)
            {
                float multiplier = At(settings.CritMultiplier, level, 2f);
                // A non-finite multiplier or one below 1 falls back to 2, so a crit never lowers
                // damage.
                if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier < 1f) { multiplier = 2f; }
                amount *= multiplier;
            }
            // The result is capped at int.MaxValue and is never below 1.
            return amount >= int.MaxValue ? int.MaxValue : Math.Max(1, (int)Math.Round(amount, MidpointRounding.AwayFromZero));
        }

        private static T At<T>(T[] values, int level, T fallback)
        {
            // Arrays are indexed by the level itself, so level 1 reads element 1; a null array or
            // an index out of range gives the fallback.
            return values == null || level < 0 || level >= values.Length ? fallback : values[level];
        }

        private static double NextDraw()
        {
            // NextDouble returns values in [0,1), so a chance of 1 always crits.
            lock (RandomGate) { return Random.NextDouble(); }
        }
    }
}
