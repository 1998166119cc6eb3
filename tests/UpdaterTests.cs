/*
 * Tests Updater against a catalogue served by App.Web at ProductBuild.AppcastPath, where each
 * release has one primary asset pointing at /setup.exe with its size and SHA-256. Check(true) is
 * the tray's check, and Check(false) is an automatic one that honours updateCheckedAt and the
 * snooze settings. Install downloads, verifies and deploys the package.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Companion;

public class UpdaterTests
{
    /// <summary>
    /// The real setup.exe next to the test assembly is served at /setup.exe and hashed for every
    /// release.
    /// </summary>
    private static readonly byte[] Setup = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location)!, "setup.exe"));

    static UpdaterTests() => App.Web.Put("/setup.exe", Setup);

    private static object Release(string version, string platform = "windows", string channel = "release", string? sha256 = null) =>
        new { version, assets = new[] { new { platform, channel, primary = true, size = Setup.Length, url = "/setup.exe",
            sha256 = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(Setup)).Replace("-", "") } } };

    private static void Catalogue(params object[] releases) => App.Web.Put(ProductBuild.AppcastPath, JsonSerializer.Serialize(new { releases }));

    [Fact]
    public void CheckForUpdatesInTheTrayOffersTheReleaseDespiteTheDailyLimitAndSnooze()
    {
        App.Start();
        Catalogue(Release("1.1.0"));
        // The last check is set to now and 1.1.0 is snoozed for an hour; the tray check must offer
        // 1.1.0 despite both.
        Settings.Set("updateCheckedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Settings.Set("updateSnoozedVersion", "1.1.0");
        Settings.Set("updateSnoozedUntil", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);
        App.Click("Check for updates");
        App.Wait(() => App.Menu().Any(i => i.Text == "Install update 1.1.0")
            && App.Controls<Label>().Any(l => l.Text == "Version 1.1.0 is available") && App.Controls<Button>().Any(b => b.Text == "Later"));
    }

    [Fact]
    public async Task AutomaticChecksTakeTheNewestWindowsReleaseAtMostDaily()
    {
        Settings.Set("updateCheckedAt", 0);
        Settings.Set("updateSnoozedUntil", 0);
        // "{" is not valid JSON, so the check fails with update.failed.check.
        App.Web.Put(ProductBuild.AppcastPath, "{");
        var updater = new Updater();
        await updater.Check(false);
        Assert.Equal(Localization.L("update.failed.check"), updater.Failure);
        // Only 1.1.0 and 1.0.1 are Windows releases on the release channel, so 1.1.0 is chosen
        // over the mac 1.3.0 and the beta 1.2.0.
        Catalogue(Release("1.1.0"), Release("1.3.0", platform: "mac"), Release("1.2.0", channel: "beta"), Release("1.0.1"));
        await updater.Check(false);
        Assert.Equal((Updater.State.Available, "1.1.0"), (updater.Current, updater.AvailableVersion));
        // State stays Available because the check just made counts toward the daily limit. After
        // updateCheckedAt is reset to 0, the same catalogue gives UpToDate.
        Catalogue(Release("1.0.0"));
        await updater.Check(false);
        Assert.Equal(Updater.State.Available, updater.Current);
        Settings.Set("updateCheckedAt", 0);
        await updater.Check(false);
        Assert.Equal(Updater.State.UpToDate, updater.Current);
    }

    [Fact]
    public async Task LaterSnoozesOnlyThatVersion()
    {
        Catalogue(Release("1.1.0"));
        var updater = new Updater();
        await updater.Check(true);
        // Later snoozes 1.1.0, so the next automatic check ends Idle instead of Available.
        updater.Later();
        Settings.Set("updateCheckedAt", 0);
        await updater.Check(false);
        Assert.Equal(Updater.State.Idle, updater.Current);
        // A newer version, 1.2.0, is offered even though 1.1.0 is still snoozed.
        Catalogue(Release("1.2.0"));
        Settings.Set("updateCheckedAt", 0);
        await updater.Check(false);
        Assert.Equal("1.2.0", updater.AvailableVersion);
    }

    [Fact]
    public async Task InstallVerifiesExtractsAndDeploysThePackage()
    {
        Catalogue(Release("1.1.0"));
        var updater = new Updater();
        await updater.Check(true);
        await updater.Install();
        Assert.Null(updater.Failure);
        // The stub PackageManager copies the package into Packages under local application data,
        // which this test finds under App.Data.
        Assert.True(File.Exists(Path.Combine(App.Data, "Packages", "package.msix")));
    }

    [Fact]
    public async Task InstallFailuresShowTheirMessages()
    {
        var updater = new Updater();
        // A hash of "00" cannot match the download, so Install reports update.failed.verify.
        Catalogue(Release("1.1.0", sha256: "00"));
        await updater.Check(true);
        await updater.Install();
        Assert.Equal(Localization.L("update.failed.verify"), updater.Failure);
        Catalogue(Release("1.1.0"));
        // With null put at /setup.exe, Install reports update.failed.install; the finally block
        // serves the file again for the other tests.
        App.Web.Put("/setup.exe", (byte[]?)null);
        try
        {
            await updater.Check(true);
            await updater.Install();
            Assert.Equal(Localization.L("update.failed.install"), updater.Failure);
        }
        finally
        {
            App.Web.Put("/setup.exe", Setup);
        }
    }

    [Fact]
    public void NewerComparesNumericPartsInOrder()
    {
        // Parts compare as numbers, so 10 beats 9. An extra nonzero part is newer, a trailing .0
        // is not, and a non-numeric part gives false.
        Assert.True(Updater.Newer("1.10", "1.9"));
        Assert.True(Updater.Newer("1.2.1", "1.2"));
        Assert.False(Updater.Newer("1.2", "1.2.0"));
        Assert.False(Updater.Newer("1.x", "1.0"));
        Assert.False(Updater.Newer("1.9", "1.10"));
    }
}
