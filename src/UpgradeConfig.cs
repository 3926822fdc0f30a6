/*
 * Binds every upgrade setting to a BepInEx ConfigFile and later reads the values back into a
 * validated UpgradeSettings. The constructor registers each entry once and stores the returned
 * ConfigEntry in one of four dictionaries, keyed by its section and key. Read looks entries up by
 * the same section and key strings, so both sides must spell every name identically or the lookup
 * throws. Per-level arrays are stored as comma-separated text and parsed back with the invariant
 * culture. A field falls back to the compiled defaults when its item count is wrong or an item
 * fails to parse, and Read finishes by returning ValidatedCopy of the assembled settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CrewUpgrades
{
    /// <summary>
    /// Holds the bound entries between construction and Read; each Read call builds a new
    /// UpgradeSettings from the entries' current Value, so edits to the file show up on the next
    /// call.
    /// </summary>
    public sealed class UpgradeConfig
    {
        /// <summary>
        /// Boolean entries, keyed by the section-and-key string from Id.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> flags = new Dictionary<string, ConfigEntry<bool>>();
        private readonly Dictionary<string, ConfigEntry<int>> integers = new Dictionary<string, ConfigEntry<int>>();
        private readonly Dictionary<string, ConfigEntry<float>> numbers = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// Holds both the integer price and bonus lists and the float per-level effect arrays; all
        /// are stored as text and only parsed in Read.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<string>> lists = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// A default-constructed settings object supplies both the values written to a fresh config
        /// file and the fallbacks used when parsing fails.
        /// </summary>
        private readonly UpgradeSettings defaults = new UpgradeSettings();

        /// <summary>
        /// The index into this array matches the UpgradeKind value: Prices casts i to UpgradeKind,
        /// and Read writes UpgradeEnabled[i] by the same index. Index 6, Company Relations, has one
        /// integer price instead of a five-level list.
        /// </summary>
        private static readonly string[] Sections =
        {
            "01 - Stamina", "02 - Action Training", "03 - Strength",
            "04 - Carry Weight", "05 - Interaction", "06 - Equipment",
            "07 - Company Relations"
        };

        public UpgradeConfig(ConfigFile file)
        {
            // Rejects a null file before any Bind call, so a half-registered config can't be
            // built.
            if (file == null) throw new ArgumentNullException("file");
            Flag(file, "General", "Enabled", true,
                "Enable the shared upgrade system. All gameplay settings are controlled by the host and synchronized to peers.");
            Flag(file, "General", "Reset On Fired", true,
                "Clear purchased upgrades when the team is fired. Quota success always retains purchased levels.");
            Flag(file, "General", "Require All Players", true,
                "Require every connected player to have a compatible CrewUpgrades version before allowing gameplay or purchases.");

            // ------------------------------------------------------------
            // Purchase price
            // ------------------------------------------------------------
            for (int i = 0; i < Sections.Length; i++)
            {
                Flag(file, Sections[i], "Enabled", true,
                    "Allow this upgrade to be purchased and applied to the whole team.");
                // Company Relations is skipped because it binds a single "Purchase Price" integer
                // further down, and Read asks for "Purchase Prices" only in sections 0 to 5.
                if (i != 6)
                {
                    // The default text is the five level prices from the defaults, formatted as
                    // integers.
                    List(file, Sections[i], "Purchase Prices", Prices((UpgradeKind)i),
                        "Five comma-separated integer prices for buying levels 1, 2, 3, 4 and 5. "
                        + "Each is the incremental team cost; 0 allows a free level. "
                        + "Negative values fall back to the default.");
                }
            }

            // ------------------------------------------------------------
            // Stamina upgrade
            // ------------------------------------------------------------
            Number(file, Sections[0], "Base Sprint Seconds",
                defaults.BaseSprintSeconds,
                "Baseline sprint stamina drain parameter in seconds. Vanilla v81 uses 11; ordinary sprint stops before zero stamina.");
            Number(file, Sections[0], "Sprint Stop Fraction",
                defaults.SprintStopFraction,
                "Remaining stamina fraction where normal sprint ends. Vanilla is 0.1 (10 percent). Valid range 0 to 0.99.");
            // Effect prepends the shared six-level explanation to this help text and binds the
            // array under Sections[0].
            Effect(file, 0, "Stamina Capacity", defaults.StaminaCapacity,
                "Stamina capacity in points, using vanilla 100 points as the baseline.");
            Effect(file, 0, "Sprint Speed Multiplier", defaults.SprintSpeed,
                "Multiplier of ordinary vanilla sprint movement speed; 1.1 means 10 percent faster.");
            Effect(file, 0, "Jump Cost Fraction", defaults.JumpFraction,
                "Fraction of CURRENT stamina capacity spent on a normal jump; 0.08 means 8 percent.");
            Effect(file, 0, "Standing Recovery Seconds", defaults.StandingRecoverySeconds,
                "Seconds to recover from empty to full while standing under normal conditions. Independent of stamina capacity.");
            Effect(file, 0, "Walking Recovery Seconds", defaults.WalkingRecoverySeconds,
                "Seconds to recover from empty to full while normally walking. Independent of stamina capacity.");

            // ------------------------------------------------------------
            // Action Training upgrade
            // ------------------------------------------------------------
            Effect(file, 1, "Footstep Noise Range Multiplier", defaults.FootstepRange,
                "Multiplier of walking/running footstep AI noise propagation range, not a universal enemy detection radius.");
            Effect(file, 1, "Crouch Speed Multiplier", defaults.CrouchMultiplier,
                "Multiplier of vanilla crouch speed. Default level 5 is 1.5, matching ordinary walking speed.");
            Effect(file, 1, "Ladder Speed Multiplier", defaults.LadderMultiplier,
                "Multiplier of the instance's original ladder climbing speed.");
            Effect(file, 1, "Remaining Uphill Penalty", defaults.UphillPenalty,
                "Remaining fraction of vanilla's extra uphill movement penalty. 1 keeps the penalty; 0 removes it. Does not change climbable slope limits.");

            // ------------------------------------------------------------
            // Strength upgrade
            // ------------------------------------------------------------
            Effect(file, 2, "Critical Chance", defaults.CritChance,
                "Probability from 0 to 1 of a critical eligible melee hit against a monster. Fists, ranged damage and friendly fire are excluded.");
            // Uses the integer List binder, not Effect, so the default is written as integers and
            // the six-level prefix is not added automatically; the help text states the count
            // itself.
            List(file, Sections[2], "Melee Damage Bonus", defaults.MeleeBonus,
                "Six comma-separated nonnegative integer melee force bonuses for levels 0 through 5. Added before the critical multiplier. Not player HP damage.");
            Effect(file, 2, "Critical Damage Multiplier", defaults.CritMultiplier,
                "Critical eligible melee hit multiplier, applied after the flat bonus. Must be at least 1.");

            // ------------------------------------------------------------
            // Carry Weight upgrade
            // ------------------------------------------------------------
            Effect(file, 3, "Effective Weight Fraction", defaults.WeightFraction,
                "Fraction of actual item weight used for movement slowdown and additional sprint stamina cost. Effective carryWeight = 1 + (actual carryWeight - 1) * fraction. 0.25 means 25 percent item-weight penalty.");

            // ------------------------------------------------------------
            // Interaction upgrade
            // ------------------------------------------------------------
            Effect(file, 4, "Hold Duration Multiplier", defaults.HoldDuration,
                "Duration multiplier for explicitly allowed native hold interactions only. 0.5 halves the hold duration. Does not change QTE, safe decoder, reload, lockpick or pickup animations.");
            Effect(file, 4, "Additional Reach", defaults.ReachBonus,
                "Extra Unity units added to the instance's original ordinary pickup/interaction reach. Vanilla v81 baseline is 3 units.");
            // The order must match the copy of this array in Read, because Read fills
            // HoldCategories by index.
            string[] categories =
            {
                "Facility Entrances", "Ordinary Doors", "Steam Valves",
                "Ship Landing Lever", "Suit Changing", "Storage Placement",
                "Belt Bag Inspection", "Cruiser Seat Entry", "Cruiser Key Removal",
                "Cruiser Hood Opening"
            };
            // All categories share one separate section that is not part of Sections, so they have
            // no per-upgrade Enabled flag.
            for (int i = 0; i < categories.Length; i++)
                Flag(file, "05 - Interaction Allowlist", categories[i], true,
                    "Allow hold-duration upgrades for this operation category. Unlisted interactions remain unaffected.");

            // ------------------------------------------------------------
            // Equipment upgrade
            // ------------------------------------------------------------
            Effect(file, 5, "Battery Lifetime Multiplier", defaults.BatteryLifetime,
                "Divide normal battery consumption by this multiplier. 2 doubles lifetime, not infinite battery. Custom item-specific logic needs separate compatibility support.");
            Effect(file, 5, "Jetpack Acceleration Multiplier", defaults.JetAcceleration,
                "Multiplier of original jetpack propulsion acceleration.");
            Effect(file, 5, "Jetpack Propulsion Cap Multiplier", defaults.JetCap,
                "Multiplier of the vanilla jetpack propulsion vector cap. This does not guarantee the same proportional increase to total flight speed.");
            Effect(file, 5, "Normal Teleport Wait Seconds", defaults.NormalTeleportWait,
                "Execution delay for an ordinary living-player teleport in seconds. Does not modify the teleporter cooldown.");
            Effect(file, 5, "Inverse Teleport Wait Seconds", defaults.InverseTeleportWait,
                "Execution delay for inverse teleport in seconds. Does not modify the inverse teleporter cooldown.");

            // ------------------------------------------------------------
            // Company Relations event parameters
            // ------------------------------------------------------------
            Integer(file, Sections[6], "Purchase Price", defaults.CompanyPrice,
                "Single team purchase price. The unlock remains across quota cycles until the configured fired reset.");
            // Bound as an int, so non-integer text in the file is handled by BepInEx's own
            // conversion, not by the fallback parsing below.
            Integer(file, Sections[6], "Explorations Before Draw", defaults.CompanyExplorationCount,
                "Draw once after this many non-company explorations return to orbit in each quota cycle. Company visits do not count. Buying after this scheduled draw waits until the next cycle. Valid range 1 to 1000.");
            Number(file, Sections[6], "Activation Chance", defaults.CompanyChance,
                "Chance from 0 to 1 for the cycle's single company bonus draw; 0.1 means 10 percent. It is not a per-item roll.");
            Number(file, Sections[6], "Sale Multiplier", defaults.CompanyMultiplier,
                "Multiplier of the normal company buying rate while this cycle's bonus is active. 2 doubles subsequent company sale proceeds. Minimum 1.");
            Flag(file, Sections[6], "Notify Players", defaults.CompanyNotify,
                "Show all players the activated company bonus and send the current active state to late joiners.");
        }

        /// <summary>
        /// Level n maps to index n-1; for example, result[0] holds defaults.Price(kind, 1) and
        /// result[4] holds defaults.Price(kind, 5).
        /// </summary>
        private int[] Prices(UpgradeKind kind)
        {
            int[] result = new int[5];
            for (int i = 0; i < result.Length; i++) result[i] = defaults.Price(kind, i + 1);
            return result;
        }

        /// <summary>
        /// Joins section and key so that the same key name, such as "Enabled", in different
        /// sections gets a distinct dictionary entry.
        /// </summary>
        private static string Id(string section, string key)
        {
            return section + "\n" + key;
        }

        /// <summary>
        /// Indexer assignment replaces any earlier entry with the same Id instead of throwing on a
        /// duplicate.
        /// </summary>
        private void Flag(ConfigFile f, string s, string k, bool d, string help)
        {
            flags[Id(s, k)] = f.Bind(s, k, d, help);
        }

        private void Integer(ConfigFile f, string s, string k, int d, string help)
        {
            integers[Id(s, k)] = f.Bind(s, k, d, help);
        }

        private void Number(ConfigFile f, string s, string k, float d, string help)
        {
            numbers[Id(s, k)] = f.Bind(s, k, d, help);
        }

        /// <summary>
        /// Formats each default with the invariant culture, so the stored text always uses plain
        /// digits and commas regardless of the machine's locale.
        /// </summary>
        private void List(ConfigFile f, string s, string k, int[] d, string help)
        {
            lists[Id(s, k)] = f.Bind(s, k,
                string.Join(",", Array.ConvertAll(d, x => x.ToString(CultureInfo.InvariantCulture))), help);
        }

        /// <summary>
        /// The "R" round-trip format writes floats so that parsing the text back gives the same
        /// value; the help text gets the six-level prefix.
        /// </summary>
        private void Effect(ConfigFile f, int section, string key, float[] d, string help)
        {
            lists[Id(Sections[section], key)] = f.Bind(Sections[section], key,
                string.Join(",", Array.ConvertAll(d, x => x.ToString("R", CultureInfo.InvariantCulture))),
                "Six comma-separated values for levels 0, 1, 2, 3, 4 and 5. Level 0 documents the unupgraded baseline. " + help);
        }

        /// <summary>
        /// Lookups throw KeyNotFoundException if the section and key were never bound in the
        /// constructor.
        /// </summary>
        private bool Flag(string s, string k)
        {
            return flags[Id(s, k)].Value;
        }

        private int Integer(string s, string k)
        {
            return integers[Id(s, k)].Value;
        }

        private float Number(string s, string k)
        {
            return numbers[Id(s, k)].Value;
        }

        /// <summary>
        /// A null Value is treated as empty text. Empty text splits into one item, which fails the
        /// length check and returns the whole fallback. StringSplitOptions.None keeps empty items,
        /// so "1,,2" counts as three. When the count matches, each item is trimmed and parsed
        /// separately, and an item that fails keeps the fallback value at its index. For example,
        /// with a fallback of {1,1,1,1,1,1}, the text "1,1.1, x ,1.3,1.4,1.5" yields
        /// {1,1.1,1,1.3,1.4,1.5}.
        /// </summary>
        private float[] Effect(int section, string key, float[] fallback)
        {
            string[] values = (lists[Id(Sections[section], key)].Value ?? "")
                .Split(new char[] { ',' }, StringSplitOptions.None);
            // Cloning keeps the caller's defaults array from being overwritten when parsed values
            // are written into result.
            float[] result = (float[])fallback.Clone();
            // The expected count is the fallback array's length; any other count discards every
            // item, not only the extras.
            if (values.Length != result.Length) return result;
            for (int i = 0; i < result.Length; i++)
            {
                float parsed;
                if (float.TryParse(values[i].Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed))
                    result[i] = parsed;
            }
            return result;
        }

        /// <summary>
        /// Same parsing rules as the float version. NumberStyles.Integer rejects decimals, so "1.5"
        /// keeps the fallback at that position.
        /// </summary>
        private int[] List(int section, string key, int[] fallback)
        {
            string[] values = (lists[Id(Sections[section], key)].Value ?? "")
                .Split(new char[] { ',' }, StringSplitOptions.None);
            int[] result = (int[])fallback.Clone();
            if (values.Length != result.Length) return result;
            for (int i = 0; i < result.Length; i++)
            {
                int parsed;
                if (int.TryParse(values[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    result[i] = parsed;
            }
            return result;
        }

        /// <summary>
        /// Each field is read through the same section and key names used in the constructor;
        /// purchase lists use the matching per-kind defaults as fallbacks.
        /// </summary>
        public UpgradeSettings Read()
        {
            UpgradeSettings s = new UpgradeSettings
            {
                Enabled = Flag("General", "Enabled"),
                ResetOnFired = Flag("General", "Reset On Fired"),
                RequireAllPlayers = Flag("General", "Require All Players"),
                StaminaPrices = List(0, "Purchase Prices", defaults.StaminaPrices),
                ActionPrices = List(1, "Purchase Prices", defaults.ActionPrices),
                StrengthPrices = List(2, "Purchase Prices", defaults.StrengthPrices),
                CarryPrices = List(3, "Purchase Prices", defaults.CarryPrices),
                InteractionPrices = List(4, "Purchase Prices", defaults.InteractionPrices),
                EquipmentPrices = List(5, "Purchase Prices", defaults.EquipmentPrices),
                BaseSprintSeconds = Number(Sections[0], "Base Sprint Seconds"),
                SprintStopFraction = Number(Sections[0], "Sprint Stop Fraction"),
                StaminaCapacity = Effect(0, "Stamina Capacity", defaults.StaminaCapacity),
                SprintSpeed = Effect(0, "Sprint Speed Multiplier", defaults.SprintSpeed),
                JumpFraction = Effect(0, "Jump Cost Fraction", defaults.JumpFraction),
                StandingRecoverySeconds = Effect(0, "Standing Recovery Seconds", defaults.StandingRecoverySeconds),
                WalkingRecoverySeconds = Effect(0, "Walking Recovery Seconds", defaults.WalkingRecoverySeconds),
                FootstepRange = Effect(1, "Footstep Noise Range Multiplier", defaults.FootstepRange),
                CrouchMultiplier = Effect(1, "Crouch Speed Multiplier", defaults.CrouchMultiplier),
                LadderMultiplier = Effect(1, "Ladder Speed Multiplier", defaults.LadderMultiplier),
                UphillPenalty = Effect(1, "Remaining Uphill Penalty", defaults.UphillPenalty),
                CritChance = Effect(2, "Critical Chance", defaults.CritChance),
                MeleeBonus = List(2, "Melee Damage Bonus", defaults.MeleeBonus),
                CritMultiplier = Effect(2, "Critical Damage Multiplier", defaults.CritMultiplier),
                WeightFraction = Effect(3, "Effective Weight Fraction", defaults.WeightFraction),
                HoldDuration = Effect(4, "Hold Duration Multiplier", defaults.HoldDuration),
                ReachBonus = Effect(4, "Additional Reach", defaults.ReachBonus),
                BatteryLifetime = Effect(5, "Battery Lifetime Multiplier", defaults.BatteryLifetime),
                JetAcceleration = Effect(5, "Jetpack Acceleration Multiplier", defaults.JetAcceleration),
                JetCap = Effect(5, "Jetpack Propulsion Cap Multiplier", defaults.JetCap),
                NormalTeleportWait = Effect(5, "Normal Teleport Wait Seconds", defaults.NormalTeleportWait),
                InverseTeleportWait = Effect(5, "Inverse Teleport Wait Seconds", defaults.InverseTeleportWait),
                CompanyPrice = Integer(Sections[6], "Purchase Price"),
                CompanyExplorationCount = Integer(Sections[6], "Explorations Before Draw"),
                CompanyChance = Number(Sections[6], "Activation Chance"),
                CompanyMultiplier = Number(Sections[6], "Sale Multiplier"),
                CompanyNotify = Flag(Sections[6], "Notify Players")
            };
            // Covers all seven sections, including Company Relations, by index.
            for (int i = 0; i < Sections.Length; i++) s.UpgradeEnabled[i] = Flag(Sections[i], "Enabled");
            string[] categories =
            {
                "Facility Entrances", "Ordinary Doors", "Steam Valves",
                "Ship Landing Lever", "Suit Changing", "Storage Placement",
                "Belt Bag Inspection", "Cruiser Seat Entry", "Cruiser Key Removal",
                "Cruiser Hood Opening"
            };
            for (int i = 0; i < categories.Length; i++)
                s.HoldCategories[i] = Flag("05 - Interaction Allowlist", categories[i]);
            // The unvalidated object is not returned; callers receive the result of ValidatedCopy.
            return s.ValidatedCopy();
        }
    }
}
