/*
 * Fetches a JSON release catalogue from the update server, picks the newest release that carries a
 * primary Windows asset on the release channel, and compares its version with the installed
 * package's version. Check runs first and stores its pick in found, which Install later downloads,
 * verifies, unpacks and hands to the package manager. Every state change goes through Set, which
 * updates Current and Failure and then raises Changed. Settings hold the last check time and any
 * snoozed version, so the daily limit and the snooze survive restarts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Management.Deployment;

namespace Companion;

/// <summary>
/// Checks the release catalogue for a newer available release and installs it.
/// </summary>
sealed class Updater
{
    public enum State
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Failed
    }

    /// <summary>The update server: the setting updateServer, when set, names another.</summary>
    public static string Server => Settings.Get("updateServer") ?? "https://download.example";
    /// <summary>
    /// One client is shared by every request; a timeout surfaces as TaskCanceledException, which
    /// both Check and Install catch.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Filled from the catalogue JSON with case-insensitive names; Size is the installer's byte
    /// length, Sha256 its hex digest, and Url a path appended to Server.
    /// </summary>
    record Asset(string Platform, string Channel, bool Primary,
                 long Size, string Sha256, string Url);
    record Release(string Id, string Version, Asset[] Assets);
    record Catalogue(Release[] Releases);

    /// <summary>Raised whenever the state changes.</summary>
    public event Action? Changed;

    public State Current { get; private set; } = State.Idle;
    public string? AvailableVersion { get; private set; }
    /// <summary>Set when <see cref="Current"/> is Failed.</summary>
    public string? Failure { get; private set; }

    (Release Release, Asset Asset)? found;

    public static string Version
    {
        get
        {
            var v = Windows.ApplicationModel.Package.Current.Id.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Splits both versions on dots and compares them numerically part by part; a missing or
    /// non-numeric part counts as 0, so "1.2" equals "1.2.0" and gives false, while Newer("1.10.0",
    /// "1.9.3") is true because 10 &gt; 9 at the second part.
    /// </summary>
    public static bool Newer(string a, string b)
    {
        int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : 0;
            var q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }

    /// <summary>
    /// Failure is cleared on every change that passes no message, so it is only non-null while the
    /// state is Failed.
    /// </summary>
    void Set(State state, string? failure = null)
    {
        Current = state;
        Failure = failure;
        Changed?.Invoke();
    }

    /// <summary>Asks the catalogue what is available.</summary>
    public async Task Check(bool manual)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Automatic checks run at most once per 86,400 seconds since the last successful fetch;
        // manual checks skip this limit, but not the busy check on the next line.
        if (!manual && now - Settings.GetNumber("updateCheckedAt") < 86_400) return;

        if (Current == State.Checking || Current == State.Downloading) return;
        Set(State.Checking);

        try
        {
            var catalogue = await Http.GetFromJsonAsync<Catalogue>(
                Server + ProductBuild.AppcastPath,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The time is stored only once the catalogue has been fetched and parsed, so a failed
            // fetch leaves the next automatic check free to retry.
            Settings.Set("updateCheckedAt", now);

            // The newest release that carries this product's package. A release
            // with nothing of ours in it is skipped.
            var best = (catalogue?.Releases ?? Array.Empty<Release>())
                .Select(r => (r, r.Assets.FirstOrDefault(a =>
                    a.Platform == "windows" && a.Primary && a.Channel == "release")))
                .Where(c => c.Item2 != null)
                .Aggregate((((Release, Asset)?)null),
                    ((Release, Asset)? top, (Release, Asset) c) => top is null
                        || Newer(c.Item1.Version, top.Value.Item1.Version)
                        ? c : top);

            // When no release qualifies, best stays null and the else branch reports UpToDate, as
            // it also does when the newest release is not newer than the installed one.
            if (best is { } pick && Newer(pick.Item1.Version, Version))
            {
                // A snooze hides only the version it was set for and only from automatic checks;
                // the state goes back to Idle and found keeps its old value.
                if (!manual && Settings.Get("updateSnoozedVersion") == pick.Item1.Version
                    && now < Settings.GetNumber("updateSnoozedUntil"))
                {
                    Set(State.Idle);
                    return;
                }
                found = pick;
                AvailableVersion = pick.Item1.Version;
                Set(State.Available);
            }
            else
            {
                found = null;
                Set(State.UpToDate);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Set(State.Failed, Localization.L("update.failed.check"));
        }
    }

    /// <summary>Declines the currently available release for a day.</summary>
    public void Later()
    {
        // AvailableVersion is never cleared, so after an up-to-date check this still snoozes the
        // last version that was offered.
        if (AvailableVersion == null) return;
        Settings.Set("updateSnoozedVersion", AvailableVersion);
        Settings.Set("updateSnoozedUntil", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86_400);
        Set(State.Idle);
    }

    /// <summary>
    /// Downloads the installer, verifies its length and digest, and installs its package.
    /// </summary>
    public async Task Install()
    {
        // Install does nothing until a Check has found a release.
        if (found is not { } f) return;
        Set(State.Downloading);

        var dir = Path.Combine(Path.GetTempPath(), $"VerveTwoDoWidgets-{f.Release.Version}");
        try
        {
            // Leftovers from an earlier attempt at the same version are removed so the extract
            // step and the single-package lookup see only this download.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);

            var setup = Path.Combine(dir, "setup.exe");
            using (var src = await Http.GetStreamAsync(Server + f.Asset.Url))
            using (var dst = File.Create(setup)) await src.CopyToAsync(dst);

            // Check the installer itself against the catalogue. The package
            // inside is covered by its own signature when it installs.
            using (var read = File.OpenRead(setup))
            {
                // The length is checked before hashing; the digest compare ignores hex case.
                if (read.Length != f.Asset.Size) throw new InvalidDataException();
                var digest = Convert.ToHexString(await SHA256.HashDataAsync(read)).ToLowerInvariant();
                if (digest != f.Asset.Sha256.ToLowerInvariant()) throw new InvalidDataException();
            }

            var payload = Path.Combine(dir, "payload");
            using (var extract = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup)
            {
                ArgumentList = { "--extract", payload },
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException())
            {
                await extract.WaitForExitAsync();
                // A non-zero exit code is treated like a failed verification and reported with the
                // verify message.
                if (extract.ExitCode != 0) throw new InvalidDataException();
            }

            // Single throws InvalidOperationException when there is no package or more than one,
            // which lands in the verify-failure catch.
            var msix = Directory.EnumerateFiles(payload, "*.msix").Single();

            // Ask Windows to restart this process once the update has shut it down.
            _ = RegisterApplicationRestart(null, 0);

            var result = await new PackageManager()
                .AddPackageAsync(new Uri(msix), null, DeploymentOptions.ForceApplicationShutdown);
            // A deployment error is raised as InvalidOperationException and is therefore reported
            // as a verification failure, not an install failure.
            if (result.ExtendedErrorCode != null) throw new InvalidOperationException(result.ErrorText);

            // On success the running process is being replaced; there is
            // nothing sensible to do after this point.
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            // On success no state is set, so Current stays Downloading; this also stops Check from
            // running while the package replaces the process.
            Set(State.Failed, Localization.L("update.failed.verify"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or TaskCanceledException or COMException or Win32Exception)
        {
            Set(State.Failed, Localization.L("update.failed.install"));
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string? arguments, int flags);
}
