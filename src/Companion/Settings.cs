using System.Text.Json;

namespace Companion;

/// <summary>
/// The program's settings: one JSON file in its folder under LocalApplicationData, saved on each
/// Set and read on each Get.
/// </summary>
static class Settings {
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Companion");
    static string FilePath => Path.Combine(Folder, "settings.json");
    static readonly object Gate = new();

    public static string? Get(string key) =>
        Load().TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>An unset or non-numeric value reads as 0.</summary>
    public static double GetNumber(string key) =>
        Load().TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;

    public static void Set(string key, string value) => Store(key, JsonSerializer.SerializeToElement(value));
    public static void Set(string key, double value) => Store(key, JsonSerializer.SerializeToElement(value));

    static void Store(string key, JsonElement value) {
        lock (Gate) {
            var values = Load();
            values[key] = value;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
    }

    static Dictionary<string, JsonElement> Load() {
        lock (Gate) {
            try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new(); }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return new(); }
        }
    }
}
