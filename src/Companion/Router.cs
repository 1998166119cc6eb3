/*
 * Turns widget protocol URIs into actions and opens those actions in an external handler. Parse
 * checks the scheme and length, then picks an action by host. Route chooses between two registered
 * schemes or falls back to the web origin, and Shell launches the result.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Companion;

static class Router {
    public const string WebOrigin = "https://tasks.example";

    public abstract record Action;
    public sealed record Open() : Action;
    public sealed record Add() : Action;
    public sealed record ShowSettings() : Action;
    public sealed record OpenTask(string Id) : Action;

    public static Action? Parse(Uri? uri) {
        // Anything longer than 4096 characters, with another scheme or with no URI is rejected
        // with null.
        if (uri is null || uri.Scheme != "vervetwodo-widgets" || uri.OriginalString.Length > 4096) return null;
        switch (uri.Host) {
        case "open": return new Open();
        case "add": return new Add();
        case "settings": return new ShowSettings();
        case "task": {
            // Takes the first "id" query parameter and unescapes it; a missing parameter gives "".
            var id = uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == "id").Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault() ?? "";
            // Accepts only 16 to 128 ASCII letters, digits or hyphens; for example, "id=abc"
            // yields null.
            return id.Length is >= 16 and <= 128 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? new OpenTask(id) : null;
        }
        default: return null;
        }
    }

    public static string Target {
        // Any stored value other than "desktop" or "web", including none, reads as "automatic".
        get => Settings.Get("openTarget") is "desktop" or "web" ? Settings.Get("openTarget")! : "automatic";
        set => Settings.Set("openTarget", value);
    }

    /// <summary>
    /// Order of choice: the preview scheme unless the target is "web", then web+vervetwodo, then a
    /// web URL. Open, ShowSettings and any other action map to "open".
    /// </summary>
    public static void Route(Action action) {
        // The "vervetwodo-preview" scheme is preferred when it is registered,
        // unless the web target was chosen.
        if (Target != "web" && Handled("vervetwodo-preview"))
            Shell(action switch {
                OpenTask t => $"vervetwodo-preview://task?id={Uri.EscapeDataString(t.Id)}",
                Add => "vervetwodo-preview://add",
                _ => "vervetwodo-preview://open",
            });
        else if (Handled("web+vervetwodo"))
            Shell(action switch {
                OpenTask t => $"web+vervetwodo://task?id={Uri.EscapeDataString(t.Id)}",
                Add => "web+vervetwodo://add",
                _ => "web+vervetwodo://open",
            });
        else {
            // Every web URL carries widget=1; an Add gives "?new=1&widget=1".
            string query = action switch {
                OpenTask t => $"?task={Uri.EscapeDataString(t.Id)}&widget=1",
                Add => "?new=1&widget=1",
                _ => "?widget=1",
            };
            Shell(WebOrigin + "/" + query);
        }
    }

    private static void Shell(string target) {
        // A target with no handler throws Win32Exception. It is ignored, so the click then does
        // nothing. Mono's shell-execute cannot open a URL, so under Mono xdg-open gets the target.
        try { System.Diagnostics.Process.Start(Type.GetType("Mono.Runtime") is null ? new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true } : new System.Diagnostics.ProcessStartInfo("xdg-open") { ArgumentList = { target } }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private static bool Handled(string scheme) {
        uint size = 0;
        int hr = AssocQueryString(0, 2 /* ASSOCSTR_CLIENT */, scheme, null, null, ref size);
        // Only an S_OK or S_FALSE result with a non-zero required size counts as registered; with
        // a null buffer, only that size is read.
        return (hr == 0 || hr == 1) && size > 0;
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, int str, string assoc, string? extra,
        StringBuilder? output, ref uint size);
}
