/*
 * Holds the team's upgrade state and the settings that price and scale it. TeamProgression stores
 * purchased levels, the current quota's exploration count and trip ids, and the one-shot company
 * relations roll; each change runs under a lock on the instance and raises Revision.
 * UpgradeSettings holds prices and per-level tables, and ValidatedCopy returns a copy where every
 * value that is missing, the wrong length or out of range falls back to its default. TryPurchase
 * and CompleteExploration validate the settings they are given on every call, so callers may pass
 * raw or null settings.
 */
using System;
using System.Collections.Generic;

namespace CrewUpgrades;

/// <summary>
/// On failure, Cost is 0, NewLevel is the current level and Reason is a short code such as
/// "stale-level".
/// </summary>
public sealed class PurchaseResult
{
    public bool Success;
    public int Cost;
    public int NewLevel;
    public string Reason;
}

[Serializable]
public sealed class TeamProgression
{
    public int Revision;
    public int ExplorationsCompleted;
    public bool CompanyRolled;
    public bool CompanyActive;
    /// <summary>
    /// One slot per UpgradeKind, indexed by the enum value 0 to 6.
    /// </summary>
    public int[] Levels = new int[7];
    /// <summary>
    /// -1 means no quota has been seen yet, so the first NewQuota with any non-negative marker
    /// takes effect.
    /// </summary>
    public int QuotaMarker = -1;
    /// <summary>
    /// Trip ids already counted in the current quota, kept so the same trip is never counted twice.
    /// </summary>
    public string[] CompletedTripIds = Array.Empty<string>();

    /// <summary>
    /// Clamps the stored value on read, to 0 through 5 or 0 through 1 for CompanyRelations, and
    /// returns 0 for unknown kinds or a short or null array.
    /// </summary>
    public int Level(UpgradeKind kind)
    {
        int index = (int)kind;
        if (!UpgradeSettings.Known(kind) || Levels == null || index >= Levels.Length) return 0;
        return Math.Min(Math.Max(0, Levels[index]), kind == UpgradeKind.CompanyRelations ? 1 : 5);
    }

    /// <summary>
    /// Builds a normalized copy: negative counters are raised to their floor, trip ids are trimmed
    /// and de-duplicated, and invalid ids are dropped. For example, " a" and "a" collapse into one
    /// entry "a".
    /// </summary>
    public TeamProgression ValidatedCopy(UpgradeSettings settings)
    {
        UpgradeSettings s = (settings ?? new UpgradeSettings()).ValidatedCopy();
        TeamProgression copy = new TeamProgression
        {
            Revision = Math.Max(0, Revision), QuotaMarker = Math.Max(-1, QuotaMarker),
            ExplorationsCompleted = Math.Max(0, ExplorationsCompleted), CompanyRolled = CompanyRolled
        };
        for (int i = 0; i < 7; i++)
            copy.Levels[i] = Math.Min(Level((UpgradeKind)i), s.MaxLevel((UpgradeKind)i));
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        List<string> trips = new List<string>();
        if (CompletedTripIds != null)
            foreach (string raw in CompletedTripIds)
            {
                string id = ValidTripId(raw);
                if (id != null && seen.Add(id)) trips.Add(id);
            }
        copy.CompletedTripIds = trips.ToArray();
        // A count already at the threshold is marked as rolled, so the company roll cannot happen
        // again this quota.
        if (copy.ExplorationsCompleted >= s.CompanyExplorationCount) copy.CompanyRolled = true;
        // The active flag survives only with a completed roll and an owned CompanyRelations level.
        copy.CompanyActive = CompanyActive && copy.CompanyRolled && copy.Level(UpgradeKind.CompanyRelations) > 0;
        return copy;
    }

    /// <summary>
    /// The check order sets which reason is reported. expectedLevel must equal the current level,
    /// so two requests for the same step cannot both succeed. Example: Stamina at level 2, expected
    /// 2, price StaminaPrices[2] = 2000; credits 2500 become 500 and NewLevel is 3.
    /// </summary>
    public PurchaseResult TryPurchase(UpgradeKind kind, int expectedLevel, ref int credits, UpgradeSettings settings)
    {
        lock (this)
        {
            UpgradeSettings s = (settings ?? new UpgradeSettings()).ValidatedCopy();
            int level = Level(kind);
            if (!UpgradeSettings.Known(kind)) return Failure("unknown-upgrade", level);
            if (!s.IsEnabled(kind)) return Failure("disabled", level);
            if (level != expectedLevel) return Failure("stale-level", level);
            if (level >= s.MaxLevel(kind)) return Failure("max-level", level);
            int price = s.Price(kind, level + 1);
            if (price < 0) return Failure("invalid-price", level);
            if (credits < 0 || credits < price) return Failure("insufficient-credits", level);
            // Builds a new array from clamped values and swaps it in whole, so code holding the
            // old Levels array never sees a half-written change.
            int[] levels = new int[7];
            for (int i = 0; i < 7; i++) levels[i] = Level((UpgradeKind)i);
            levels[(int)kind] = level + 1;
            // credits is changed only after every check has passed.
            credits -= price;
            Levels = levels;
            AdvanceRevision();
            return new PurchaseResult { Success = true, Cost = price, NewLevel = level + 1, Reason = "ok" };
        }
    }

    private static PurchaseResult Failure(string reason, int level)
    {
        return new PurchaseResult { Success = false, Cost = 0, NewLevel = level, Reason = reason };
    }

    /// <summary>
    /// Returns true only when this call activates company relations. An invalid id or draw, a
    /// disabled mod, or a repeated trip returns false and leaves the state untouched.
    /// </summary>
    public bool CompleteExploration(string tripId, double draw, UpgradeSettings settings)
    {
        lock (this)
        {
            string id = ValidTripId(tripId);
            // draw must lie in [0, 1) because it is compared against CompanyChance, which is
            // itself kept within 0 to 1.
            if (id == null || double.IsNaN(draw) || double.IsInfinity(draw) || draw < 0d || draw >= 1d) return false;
            UpgradeSettings s = (settings ?? new UpgradeSettings()).ValidatedCopy();
            if (!s.Enabled) return false;
            List<string> trips = new List<string>(CompletedTripIds ?? Array.Empty<string>());
            if (trips.Contains(id)) return false;
            trips.Add(id);
            int previous = Math.Max(0, ExplorationsCompleted);
            CompletedTripIds = trips.ToArray();
            // Saturates at int.MaxValue instead of wrapping to a negative count.
            ExplorationsCompleted = previous < int.MaxValue ? previous + 1 : int.MaxValue;
            bool activated = false;
            // The roll happens once per quota, when the count first reaches the threshold. With
            // threshold 3 and chance 0.1, a third trip with draw 0.05 activates, while draw 0.5
            // fails and later trips do not roll again until NewQuota.
            if (!CompanyRolled && ExplorationsCompleted >= s.CompanyExplorationCount)
            {
                CompanyRolled = true;
                activated = previous < s.CompanyExplorationCount && s.IsEnabled(UpgradeKind.CompanyRelations) &&
                            Level(UpgradeKind.CompanyRelations) > 0 && draw < s.CompanyChance;
                CompanyActive = activated;
            }
            AdvanceRevision();
            return activated;
        }
    }

    /// <summary>
    /// A repeated marker does nothing, so the same quota can be reported several times. A new
    /// marker clears the per-quota state but keeps purchased levels.
    /// </summary>
    public void NewQuota(int marker)
    {
        // Checked before taking the lock, so a negative marker throws and changes nothing.
        if (marker < 0) throw new ArgumentOutOfRangeException(nameof(marker));
        lock (this)
        {
            if (QuotaMarker == marker) return;
            QuotaMarker = marker;
            ExplorationsCompleted = 0;
            CompanyRolled = CompanyActive = false;
            CompletedTripIds = Array.Empty<string>();
            AdvanceRevision();
        }
    }

    /// <summary>
    /// Unlike NewQuota, also clears purchased levels and returns QuotaMarker to -1.
    /// </summary>
    public void ResetAll()
    {
        lock (this)
        {
            Levels = new int[7];
            QuotaMarker = -1;
            ExplorationsCompleted = 0;
            CompanyRolled = CompanyActive = false;
            CompletedTripIds = Array.Empty<string>();
            AdvanceRevision();
        }
    }

    /// <summary>
    /// Saturates at int.MaxValue, and a negative stored revision restarts at 1.
    /// </summary>
    private void AdvanceRevision()
    {
        Revision = Revision < int.MaxValue ? Math.Max(0, Revision) + 1 : int.MaxValue;
    }

    /// <summary>
    /// Length is checked before trimming, so padding counts toward the 256-character limit.
    /// </summary>
    private static string ValidTripId(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 256) return null;
        return id.Trim();
    }
}

/// <summary>
/// Level tables have six entries, one per level from 0 to 5, where entry 0 is the baseline. Price
/// tables have five entries, indexed by the next level minus 1.
/// </summary>
[Serializable]
public sealed class UpgradeSettings
{
    public bool Enabled = true;
    public bool ResetOnFired = true;
    public bool RequireAllPlayers = true;
    /// <summary>
    /// One flag per UpgradeKind; IsEnabled treats an array of any other length as all disabled.
    /// </summary>
    public bool[] UpgradeEnabled = { true, true, true, true, true, true, true };
    public int[] StaminaPrices = { 500, 1000, 2000, 4000, 8000 };
    public int[] ActionPrices = { 200, 400, 800, 1600, 3200 };
    public int[] StrengthPrices = { 500, 1000, 5000, 10000, 20000 };
    public int[] CarryPrices = { 500, 1000, 2000, 4000, 8000 };
    public int[] InteractionPrices = { 200, 400, 800, 1600, 3200 };
    public int[] EquipmentPrices = { 500, 1000, 2000, 4000, 8000 };
    public int CompanyPrice = 1000;
    public float[] StaminaCapacity = { 100, 120, 140, 160, 180, 200 };
    public float[] SprintSpeed = { 1.0f, 1.02f, 1.04f, 1.06f, 1.08f, 1.10f };
    public float[] JumpFraction = { 0.08f, 0.07f, 0.06f, 0.05f, 0.04f, 0.03f };
    public float[] StandingRecoverySeconds = { 15f, 13.5f, 12f, 10.5f, 9f, 7.5f };
    public float[] WalkingRecoverySeconds = { 20f, 18.5f, 17f, 15.5f, 14f, 12.5f };
    public float BaseSprintSeconds = 11;
    public float SprintStopFraction = .1f;
    public float[] FootstepRange = { 1, .9f, .8f, .7f, .6f, .5f };
    public float[] CrouchMultiplier = { 1, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f };
    public float[] LadderMultiplier = { 1, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f };
    public float[] UphillPenalty = { 1, .8f, .6f, .4f, .2f, 0 };
    public float[] CritChance = { 0, .1f, .2f, .3f, .4f, .5f };
    public int[] MeleeBonus = { 0, 0, 0, 1, 1, 1 };
    public float[] CritMultiplier = { 2, 2, 2, 2, 2, 2 };
    public float[] WeightFraction = { 1, .85f, .7f, .55f, .4f, .25f };
    public float[] HoldDuration = { 1, .9f, .8f, .7f, .6f, .5f };
    public float[] ReachBonus = { 0, .1f, .2f, .3f, .4f, .5f };
    public float[] BatteryLifetime = { 1, 1.2f, 1.4f, 1.6f, 1.8f, 2 };
    public float[] JetAcceleration = { 1, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f };
    public float[] JetCap = { 1, 1.05f, 1.1f, 1.15f, 1.2f, 1.25f };
    public float[] NormalTeleportWait = { 3, 2.5f, 2, 1.5f, 1, .5f };
    public float[] InverseTeleportWait = { 5, 4.5f, 4, 3.5f, 3, 2.5f };
    public bool[] HoldCategories = { true, true, true, true, true, true, true, true, true, true };
    public int CompanyExplorationCount = 3;
    public float CompanyChance = .1f;
    public float CompanyMultiplier = 2;
    public bool CompanyNotify = true;

    public int MaxLevel(UpgradeKind kind)
    {
        if (!Known(kind)) return 0;
        return kind == UpgradeKind.CompanyRelations ? 1 : 5;
    }

    /// <summary>
    /// Requires the master Enabled flag as well as the kind's own flag.
    /// </summary>
    public bool IsEnabled(UpgradeKind kind)
    {
        int index = (int)kind;
        return Enabled && Known(kind) && UpgradeEnabled != null && UpgradeEnabled.Length == 7 && UpgradeEnabled[index];
    }

    /// <summary>
    /// Returns -1 for any level or table it cannot price, and TryPurchase reports this as
    /// invalid-price. Example: Strength at nextLevel 3 gives StrengthPrices[2] = 5000.
    /// </summary>
    public int Price(UpgradeKind kind, int nextLevel)
    {
        if (nextLevel < 1 || nextLevel > MaxLevel(kind)) return -1;
        if (kind == UpgradeKind.CompanyRelations) return CompanyPrice;
        int[] prices;
        switch (kind)
        {
            case UpgradeKind.Stamina: prices = StaminaPrices; break;
            case UpgradeKind.ActionTraining: prices = ActionPrices; break;
            case UpgradeKind.Strength: prices = StrengthPrices; break;
            case UpgradeKind.CarryWeight: prices = CarryPrices; break;
            case UpgradeKind.Interaction: prices = InteractionPrices; break;
            case UpgradeKind.Equipment: prices = EquipmentPrices; break;
            default: return -1;
        }
        // A price table of the wrong length is rejected as a whole rather than read partway.
        if (prices == null || prices.Length != 5) return -1;
        return prices[nextLevel - 1];
    }

    internal static bool Known(UpgradeKind kind) { return (int)kind >= 0 && (int)kind < 7; }

    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

    /// <summary>
    /// The negated comparisons also reject NaN; infinities are rejected even when the range limit
    /// is large.
    /// </summary>
    private static float Scalar(float value, float fallback, float min, float max)
    {
        return !Finite(value) || !(value >= min) || !(value <= max) ? fallback : value;
    }

    private static int Scalar(int value, int fallback, int min, int max)
    {
        return value < min || value > max ? fallback : value;
    }

    /// <summary>
    /// A null array or one of the wrong length yields the whole default table. Otherwise each bad
    /// entry is replaced by the default at the same index: {500, -1, 2000, 4000, 8000} becomes
    /// {500, 1000, 2000, 4000, 8000}.
    /// </summary>
    private static float[] Values(float[] values, float[] defaults, float min, float max)
    {
        float[] result = (float[])defaults.Clone();
        if (values == null || values.Length != result.Length) return result;
        for (int i = 0; i < result.Length; i++) result[i] = Scalar(values[i], defaults[i], min, max);
        return result;
    }

    private static int[] Values(int[] values, int[] defaults, int min, int max)
    {
        int[] result = (int[])defaults.Clone();
        if (values == null || values.Length != result.Length) return result;
        for (int i = 0; i < result.Length; i++) result[i] = Scalar(values[i], defaults[i], min, max);
        return result;
    }

    /// <summary>
    /// Arrays of the right length are cloned as they are, since booleans have no range to check.
    /// </summary>
    private static bool[] Values(bool[] values, bool[] defaults)
    {
        return values == null || values.Length != defaults.Length ? (bool[])defaults.Clone() : (bool[])values.Clone();
    }

    /// <summary>
    /// Every array in the result is a fresh copy, so changes to the copy never reach this instance
    /// or the defaults. Plain booleans are copied unchanged.
    /// </summary>
    public UpgradeSettings ValidatedCopy()
    {
        UpgradeSettings d = new UpgradeSettings();
        return new UpgradeSettings
        {
            Enabled = Enabled, ResetOnFired = ResetOnFired, RequireAllPlayers = RequireAllPlayers,
            UpgradeEnabled = Values(UpgradeEnabled, d.UpgradeEnabled),
            StaminaPrices = Values(StaminaPrices, d.StaminaPrices, 0, int.MaxValue),
            ActionPrices = Values(ActionPrices, d.ActionPrices, 0, int.MaxValue),
            StrengthPrices = Values(StrengthPrices, d.StrengthPrices, 0, int.MaxValue),
            CarryPrices = Values(CarryPrices, d.CarryPrices, 0, int.MaxValue),
            InteractionPrices = Values(InteractionPrices, d.InteractionPrices, 0, int.MaxValue),
            EquipmentPrices = Values(EquipmentPrices, d.EquipmentPrices, 0, int.MaxValue),
            CompanyPrice = Scalar(CompanyPrice, d.CompanyPrice, 0, int.MaxValue),
            StaminaCapacity = Values(StaminaCapacity, d.StaminaCapacity, 1f, 1000000f),
            SprintSpeed = Values(SprintSpeed, d.SprintSpeed, .01f, 100f),
            JumpFraction = Values(JumpFraction, d.JumpFraction, 0f, 1f),
            StandingRecoverySeconds = Values(StandingRecoverySeconds, d.StandingRecoverySeconds, .01f, 86400f),
            WalkingRecoverySeconds = Values(WalkingRecoverySeconds, d.WalkingRecoverySeconds, .01f, 86400f),
            BaseSprintSeconds = Scalar(BaseSprintSeconds, d.BaseSprintSeconds, .01f, 86400f),
            SprintStopFraction = Scalar(SprintStopFraction, d.SprintStopFraction, 0f, .99f),
            FootstepRange = Values(FootstepRange, d.FootstepRange, 0f, 10f),
            CrouchMultiplier = Values(CrouchMultiplier, d.CrouchMultiplier, .01f, 100f),
            LadderMultiplier = Values(LadderMultiplier, d.LadderMultiplier, .01f, 100f),
            UphillPenalty = Values(UphillPenalty, d.UphillPenalty, 0f, 1f),
            CritChance = Values(CritChance, d.CritChance, 0f, 1f),
            MeleeBonus = Values(MeleeBonus, d.MeleeBonus, 0, 1000),
            CritMultiplier = Values(CritMultiplier, d.CritMultiplier, 1f, 100f),
            WeightFraction = Values(WeightFraction, d.WeightFraction, 0f, 1f),
            HoldDuration = Values(HoldDuration, d.HoldDuration, .01f, 100f),
            ReachBonus = Values(ReachBonus, d.ReachBonus, 0f, 100f),
            BatteryLifetime = Values(BatteryLifetime, d.BatteryLifetime, .01f, 100f),
            JetAcceleration = Values(JetAcceleration, d.JetAcceleration, .01f, 100f),
            JetCap = Values(JetCap, d.JetCap, .01f, 100f),
            NormalTeleportWait = Values(NormalTeleportWait, d.NormalTeleportWait, 0f, 3600f),
            InverseTeleportWait = Values(InverseTeleportWait, d.InverseTeleportWait, 0f, 3600f),
            HoldCategories = Values(HoldCategories, d.HoldCategories),
            CompanyExplorationCount = Scalar(CompanyExplorationCount, d.CompanyExplorationCount, 1, 1000),
            CompanyChance = Scalar(CompanyChance, d.CompanyChance, 0f, 1f),
            CompanyMultiplier = Scalar(CompanyMultiplier, d.CompanyMultiplier, 1f, 1000f),
            CompanyNotify = CompanyNotify
        };
    }
}
