// Stand-in for the game's save library (ES3): keys saved in one JSON file per save path under SaveFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    /// <summary>
    /// Relative save paths resolve under this folder beside the program, whereas Easy Save 3
    /// resolves them against Unity's Application.persistentDataPath by default.
    /// </summary>
    public static string SaveFolder = Path.Combine(AppContext.BaseDirectory, "Saves");

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        IncludeFields = true,
        IgnoreReadOnlyProperties = true,
        WriteIndented = true
    };

    private static string PathOf(string filePath)
    {
        return Path.IsPathRooted(filePath) ? filePath : Path.Combine(SaveFolder, filePath);
    }

    private static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        if (!File.Exists(path))
        {
            return new JsonObject();
        }
        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
    }

    private static void Write(string filePath, JsonObject root)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, root.ToJsonString(Options));
    }

    public static void Save(string key, object value, string filePath)
    {
        JsonObject root = Read(filePath);
        var entry = new JsonObject
        {
            ["__type"] = value == null ? null : value.GetType().AssemblyQualifiedName,
            ["value"] = value == null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), Options)
        };
        root[key] = entry;
        Write(filePath, root);
    }

    public static T Load<T>(string key, string filePath)
    {
        JsonObject root = Read(filePath);
        if (!root.TryGetPropertyValue(key, out JsonNode entry) || entry == null)
        {
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
        }
        return (T)Convert(entry, typeof(T));
    }

    public static object Load(string key, string filePath, object defaultValue)
    {
        JsonObject root = Read(filePath);
        if (!root.TryGetPropertyValue(key, out JsonNode entry) || entry == null)
        {
            return defaultValue;
        }
        return Convert(entry, defaultValue != null ? defaultValue.GetType() : null);
    }

    private static object Convert(JsonNode entry, Type wanted)
    {
        JsonNode value = entry["value"];
        string typeName = (string)entry["__type"];
        Type stored = typeName != null ? Type.GetType(typeName, false) : null;
        Type target = stored != null && (wanted == null || wanted.IsAssignableFrom(stored)) ? stored : wanted ?? typeof(object);
        return value == null ? null : value.Deserialize(target, Options);
    }

    public static bool KeyExists(string key, string filePath)
    {
        return FileExists(filePath) && Read(filePath).ContainsKey(key);
    }

    public static bool FileExists(string filePath)
    {
        return File.Exists(PathOf(filePath));
    }

    public static void DeleteFile(string filePath)
    {
        string path = PathOf(filePath);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
