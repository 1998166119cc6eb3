using System.Globalization;
using System.Text.Json;

namespace Companion;

/// <summary>
/// The program's texts in English and French, from the embedded en.json and fr.json.
/// </summary>
static class Localization {
    static readonly Dictionary<string, Dictionary<string, string>> Strings = new[] { "en", "fr" }.ToDictionary(l => l, l => {
        using var stream = typeof(Localization).Assembly.GetManifestResourceStream(l + ".json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    });

    /// <summary>"system", "en" or "fr"; a missing or unknown value reads as "system".</summary>
    public static string Language {
        get => Settings.Get("language") is "en" or "fr" ? Settings.Get("language")! : "system";
        set => Settings.Set("language", value);
    }

    /// <summary>"system" follows the UI culture when it is French, else English.</summary>
    public static string Resolved =>
        Language != "system" ? Language : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";

    /// <summary>A key missing in the language falls back to English, then to the key itself.</summary>
    public static string L(string key, params object?[] args) {
        var text = Strings[Resolved].TryGetValue(key, out var found) || Strings["en"].TryGetValue(key, out found) ? found : key;
        return string.Format(CultureInfo.GetCultureInfo(Resolved), text, args);
    }

    /// <summary>English: 1 is one. French: 0 and 1 are one.</summary>
    public static string Plural(string key, int n) =>
        L(key + (n == 1 || (n == 0 && Resolved == "fr") ? ".one" : ".other"), n);
}
