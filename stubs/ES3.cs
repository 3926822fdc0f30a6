// Stand-in for Easy Save 3 (ES3, ES3Settings, ES3File): key-value save files on disk under
// Application.persistentDataPath, one JSON object a file. ES3File holds a file's keys in memory
// until Sync writes them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

public static class ES3
{
    public enum Location { File, Cache }

    public static bool KeyExists(string key, string filePath) => KeyExists(key, new ES3Settings(filePath));

    public static bool KeyExists(string key, ES3Settings settings) => new ES3File(settings).KeyExists(key);

    public static T Load<T>(string key, string filePath) =>
        new ES3File(new ES3Settings(filePath)).Load<T>(key, default, true);

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        new ES3File(new ES3Settings(filePath)).Load(key, defaultValue);

    public static void Save<T>(string key, T value, string filePath)
    {
        ES3Settings settings = new ES3Settings(filePath);
        ES3File file = new ES3File(settings);
        file.Save(key, value);
        file.Sync(settings);
    }
}

public sealed class ES3Settings : ICloneable
{
    public string path;
    /// <summary>
    /// The location is never read in this stub, so Cache still reads and writes the file on disk,
    /// unlike Easy Save 3, which keeps cached data in memory.
    /// </summary>
    public ES3.Location location = ES3.Location.File;

    public ES3Settings(string path) { this.path = path; }

    internal string FullPath => Path.Combine(Application.persistentDataPath, path);

    public object Clone() => MemberwiseClone();
}

public sealed class ES3File
{
    public static Dictionary<string, ES3File> cachedFiles = new Dictionary<string, ES3File>();
    public ES3Settings settings;
    readonly JsonObject keys;

    /// <summary>Reads the whole file; a file that is not a save file throws.</summary>
    public ES3File(ES3Settings settings)
    {
        this.settings = settings;
        keys = File.Exists(settings.FullPath)
            ? JsonNode.Parse(File.ReadAllText(settings.FullPath)) as JsonObject ?? throw new FormatException("Not an ES3 file: " + settings.path)
            : new JsonObject();
    }

    public bool KeyExists(string key) => keys.ContainsKey(key);

    /// <summary>
    /// Stores the bare JSON of the value, whereas Easy Save 3 wraps each stored value together with
    /// its type name.
    /// </summary>
    public void Save<T>(string key, T value) { keys[key] = JsonSerializer.SerializeToNode(value); }

    public T Load<T>(string key, T defaultValue) => Load(key, defaultValue, false);

    internal T Load<T>(string key, T defaultValue, bool required)
    {
        if (keys.TryGetPropertyValue(key, out JsonNode node)) return node == null ? default : node.Deserialize<T>();
        if (required) throw new KeyNotFoundException("Key \"" + key + "\" was not found in " + settings.path);
        return defaultValue;
    }

    public void DeleteKey(string key) { keys.Remove(key); }

    /// <summary>Writes every key to the settings' file through a temporary file.</summary>
    public void Sync(ES3Settings target)
    {
        string path = target.FullPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path + ".tmp", keys.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }
}
