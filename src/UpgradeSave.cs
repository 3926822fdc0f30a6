/*
 * Persists progression as JSON under one ES3 key in the game's save file. Load and Store read and
 * write that key. StorePurchase writes progression and group credits together and, after a
 * failure, reads the file on disk to decide whether the purchase committed, did not, or is
 * unknown. The compatibility helper opens the writable ES3File: the one ES3 already caches for the
 * path when reads go to Cache, otherwise a new file-backed one. It remembers the on-disk settings
 * for that file in a weak table, and Flush syncs the file to disk with them.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

namespace CrewUpgrades;

static class UpgradeSave
{
    const string Key = "Evrovia.CrewUpgrades.v1";

    internal static TeamProgression Load(string file, UpgradeSettings settings)
    {
        // A missing key yields fresh progression. Empty or oversized data throws without touching
        // the file, and the runtime retries the load later.
        if (!ES3.KeyExists(Key, file)) return new TeamProgression();
        string json = ES3.Load<string>(Key, file);
        if (string.IsNullOrEmpty(json) || json.Length > 65536)
            throw new InvalidOperationException("Invalid CrewUpgrades save data. Original data retained.");
        return (JsonUtility.FromJson<TeamProgression>(json) ??
            throw new InvalidOperationException("Missing progression.")).ValidatedCopy(settings);
    }

    internal static bool Store(string file, TeamProgression state)
    {
        try
        {
            ES3File f = UpgradeSaveCompatibility.OpenTransaction(file);
            f.Save(Key, JsonUtility.ToJson(state));
            UpgradeSaveCompatibility.Flush(f);
            return true;
        }
        catch (Exception e) { UpgradeRuntime.Log?.LogError($"Could not save crew upgrades: {e}"); return false; }
    }

    internal static PurchaseCommit StorePurchase(string file, TeamProgression state, int credits)
    {
        // Serialized once, so the verification compares the exact string that was written.
        string oldUpgrade = null, json = JsonUtility.ToJson(state);
        int oldCredits = -1;
        string before = null;
        int beforeCredits = -1;
        bool hadUpgrade = false, hadCredits = false, transactionSaved = false;
        ES3File transaction = null;
        try
        {
            transaction = UpgradeSaveCompatibility.OpenTransaction(file);
            // Snapshot the physical save before writing the new values.
            ES3File snapshot = UpgradeSaveCompatibility.OpenPhysical(file);
            oldUpgrade = snapshot.Load<string>(Key, null);
            oldCredits = snapshot.Load<int>("GroupCredits", -1);
            hadUpgrade = transaction.KeyExists(Key);
            hadCredits = transaction.KeyExists("GroupCredits");
            before = transaction.Load<string>(Key, null);
            beforeCredits = transaction.Load<int>("GroupCredits", -1);
            // Set before the first write, so any failure earlier than this left nothing changed.
            transactionSaved = true;
            transaction.Save(Key, json);
            transaction.Save("GroupCredits", credits);
            UpgradeSaveCompatibility.Flush(transaction);
            return PurchaseCommit.Committed;
        }
        catch (Exception error)
        {
            UpgradeRuntime.Log?.LogError($"Upgrade purchase save failed: {error}");
            if (!transactionSaved) return PurchaseCommit.NotCommitted;
            // The flush may have failed after writing; compare the file with both snapshots.
            try
            {
                ES3File verification = UpgradeSaveCompatibility.OpenPhysical(file);
                string physical = verification.Load<string>(Key, null);
                int physicalCredits = verification.Load<int>("GroupCredits", -1);
                if (physical == json && physicalCredits == credits) return PurchaseCommit.Committed;
                if (physical == oldUpgrade && physicalCredits == oldCredits)
                {
                    if (hadUpgrade) transaction.Save(Key, before); else transaction.DeleteKey(Key);
                    if (hadCredits) transaction.Save("GroupCredits", beforeCredits);
                    else transaction.DeleteKey("GroupCredits");
                    return PurchaseCommit.NotCommitted;
                }
            }
            catch (Exception verifyError)
            {
                UpgradeRuntime.Log?.LogError($"Cannot confirm purchase result: {verifyError}");
            }
            return PurchaseCommit.Unknown;
        }
    }
}

static class UpgradeSaveCompatibility
{
    const string ProbeKey = "Evrovia.CrewUpgrades.v1";
    /// <summary>
    /// Weak keys let each context die with its ES3File, and the lock serializes access.
    /// </summary>
    static readonly ConditionalWeakTable<ES3File, Context> Contexts = new ConditionalWeakTable<ES3File, Context>();

    sealed class Context
    {
        internal ES3Settings PhysicalSettings;
        internal bool RegisteredCache;
    }

    internal static ES3File OpenTransaction(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Missing save path.", nameof(path));
        ES3Settings requested = FileSettings(path);
        // Register/refresh ES3's own cache only.
        ES3Settings registered = new ES3Settings(path);
        ES3.KeyExists(ProbeKey, registered);
        ES3File transaction;
        // If the probe's settings report Cache, the cached ES3File for that path is reused, so
        // later game saves from the cache contain these values too.
        bool registeredCache = registered.location == ES3.Location.Cache;
        if (registeredCache)
        {
            ValidateNativeCacheLayout();
            if (!ES3File.cachedFiles.TryGetValue(registered.path, out transaction) || transaction == null)
                throw new InvalidOperationException(
                    "ES3 redirected reads to Cache without registering the expected save file.");
        }
        else
        {
            transaction = new ES3File(requested);
        }
        lock (Contexts)
        {
            // Remove before Add, because Add throws when the same cached file is opened again.
            Contexts.Remove(transaction);
            Contexts.Add(transaction, new Context {
                PhysicalSettings = requested, RegisteredCache = registeredCache });
        }
        return transaction;
    }

    internal static ES3File PurchaseFile(string path) => OpenTransaction(path);

    internal static ES3File OpenPhysical(string path) => new ES3File(FileSettings(path));

    internal static void Flush(ES3File file)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        Context context;
        lock (Contexts)
        {
            if (!Contexts.TryGetValue(file, out context))
                throw new InvalidOperationException(
                    "Save file was not opened through the CrewUpgrades transaction helper.");
        }
        // A replaced cache entry would make this sync write a detached copy, so it is refused.
        if (context.RegisteredCache)
        {
            if (!ES3File.cachedFiles.TryGetValue(file.settings.path, out ES3File current) || current != file)
                throw new InvalidOperationException("The registered ES3 cache changed during a purchase.");
        }
        // Cloned so that forcing File location leaves the stored context settings unchanged.
        ES3Settings physical = (ES3Settings)context.PhysicalSettings.Clone();
        physical.location = ES3.Location.File;
        file.Sync(physical);
    }

    static ES3Settings FileSettings(string path) =>
        new ES3Settings(path) { location = ES3.Location.File };

    static void ValidateNativeCacheLayout()
    {
        // Confirms that cachedFiles and settings exist as public members with the expected types
        // before the cache path relies on them.
        FieldInfo cache = typeof(ES3File).GetField("cachedFiles",
            BindingFlags.Public | BindingFlags.Static);
        FieldInfo settings = typeof(ES3File).GetField("settings",
            BindingFlags.Public | BindingFlags.Instance);
        if (cache == null || cache.FieldType != typeof(Dictionary<string, ES3File>) ||
            settings == null || settings.FieldType != typeof(ES3Settings))
            throw new InvalidOperationException(
                "Unsupported ES3 registered-cache layout; no fallback cache deletion is permitted.");
    }
}
