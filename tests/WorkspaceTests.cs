/*
 * Exercises the settings window through App: connecting, failed submits, disconnecting and the
 * Sync now command, reading back labels, text boxes, menu items and the status text. Shows matches
 * a label by prefix because labels can carry extra text after it. Tests that change the served
 * tasks or the language restore them before finishing, since App state is shared between tests.
 */
using Companion;

public class WorkspaceTests
{
    private static bool Shows(string text) => App.Controls<Label>().Any(l => l.Text.StartsWith(text));

    [Fact]
    public void ConnectShowsTheOriginTheLastSyncAndTheCount()
    {
        App.Disconnect();
        App.Connect();
        // Seven open tasks is the count the shared fixture serves.
        App.Wait(() => Shows($"Connected to {App.Web.Origin}") && Shows("Last synced") && App.Status() == "Connected: 7 open tasks");
    }

    [Theory]
    [InlineData("ftp://127.0.0.1", "code", "The workspace address must be an http or https address.")]
    [InlineData("http://127.0.0.1:9", "code", "http://127.0.0.1:9 did not answer")]
    [InlineData("http://127.0.0.1:9", " ", "The access code is missing.")]
    public void ConnectFailureShowsTheHelperMessageInRed(string origin, string code, string message)
    {
        App.Disconnect();
        App.Submit(origin, code);
        App.Wait(() => App.Controls<Label>().Any(l => l.Text.StartsWith(message) && l.ForeColor == Color.Firebrick));
        // The second text box ends empty after every failure, including the whitespace-only code
        // case.
        Assert.Equal("", App.Ui(() => App.Controls<TextBox>()[1].Text));
    }

    [Fact]
    public void DisconnectReturnsToTheConnectFields()
    {
        App.Connect();
        App.Press("Disconnect");
        App.Wait(() => App.Controls<TextBox>().Length == 2 && App.Status() == "Disconnected");
        // After disconnecting there is nothing to sync, so the menu command is disabled.
        Assert.False(App.Menu().First(i => i.Text == "Sync now").Enabled);
    }

    [Fact]
    public void SyncNowFetchesNewTasksAndShowsAFailure()
    {
        App.Connect();
        App.Tasks(8, 2);
        App.Click("Sync now");
        App.Wait(() => App.Status() == "Connected: 8 open tasks");
        // Serving unparseable JSON makes the next sync fail; the fixture is restored afterwards.
        App.Web.Put("/tasks.json", "[");
        App.Press("Sync now");
        App.Wait(() => App.Status() == "Sync failed");
        App.Tasks(7, 2);
        App.Connect();
    }

    [Fact]
    public async Task AStoppedHelperShowsStoppedAndRequestsFail()
    {
        App.Start();
        App.Helper.Stop();
        App.Wait(() => App.Status() == "Sync helper stopped" && Shows("Sync helper stopped"));
        // Request throws once the helper is stopped, while SafeRequest completes without throwing.
        await Assert.ThrowsAsync<HelperException>(() => App.Helper.Request("sync"));
        await App.Helper.SafeRequest("sync");
        App.Helper.Start();
        App.Wait(() => App.Helper.Running);
    }

    [Fact]
    public void PluralsFollowTheLanguage()
    {
        App.Start();
        // English uses the plural form for 0, while French uses the singular for 0 and the plural
        // from 2.
        Assert.Equal(["Connected: 0 open tasks", "Connected: 1 open task"], new[] { 0, 1 }.Select(n => Localization.Plural("status.connected", n)));
        Localization.Language = "fr";
        try
        {
            Assert.Equal(["Connecté : 0 tâche ouverte", "Connecté : 2 tâches ouvertes"], new[] { 0, 2 }.Select(n => Localization.Plural("status.connected", n)));
        }
        finally
        {
            // Restored in finally because the language is shared state that later tests rely on.
            Localization.Language = "en";
        }
    }
}
