/*
 * Keeps settings in memory as a dictionary of JSON values, loaded from settings.json on first use
 * and rewritten whole on each Set. Gate serializes loading, reading and writing across threads. A
 * value keeps its JSON kind, so Get gives null for a number and GetNumber gives 0 for a string.
 */
using System.Text.Json;

namespace Companion;

/// <summary>
/// The program's settings: one JSON file in its folder under LocalApplicationData, read once and
/// saved on each Set.
/// </summary>
static class Settings {
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Companion");
    static string FilePath => Path.Combine(Folder, "settings.json");
    static readonly object Gate = new();
    static Dictionary<string, JsonElement>? values;

    public static string? Get(string key) => Value(key) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>An unset or non-numeric value reads as 0.</summary>
    public static double GetNumber(string key) => Value(key) is { ValueKind: JsonValueKind.Number } value ? value.GetDouble() : 0;

    public static void Set(string key, string value) => Store(key, JsonSerializer.SerializeToElement(value));
    public static void Set(string key, double value) => Store(key, JsonSerializer.SerializeToElement(value));

    static void Store(string key, JsonElement value) {
        lock (Gate) {
            Load()[key] = value;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    static JsonElement? Value(string key) {
        lock (Gate) return Load().TryGetValue(key, out var value) ? value : null;
    }

    static Dictionary<string, JsonElement> Load() {
        // The result is cached, even the empty one after a missing or bad file, so the file is
        // read at most once per run.
        try { return values ??= JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return values = new(); }
    }
}
