/*
 * Drives the widget board through files under App.Board and checks the cards it writes back. Pin
 * writes a size file per widget id, Click drops an action file into the actions folder, and Card
 * reads cards/{id}.json, whose data field is itself a JSON string of task items. Every check polls
 * with App.Wait, because the board and the sync helper update files on their own schedule. Tests
 * that change the served tasks restore them with App.Tasks(7, 2) and App.Connect, so later tests
 * see the same fixture.
 */
using System.Text.Json;
using Companion;

public class WidgetTests
{
    private const string Task2 = "task-02-0123456789abcdef";

    /// <summary>
    /// Pinning an existing id overwrites its file, which is how the resize test changes a widget's
    /// size; the size is inserted without JSON escaping.
    /// </summary>
    private static void Pin(string id, string size) => File.WriteAllText($"{App.Board}/{id}.json", $"{{\"size\":\"{size}\"}}");

    // A click, written whole before the board sees it.
    private static void Click(string verb, string data)
    {
        var file = $"{App.Board}/actions/{Guid.NewGuid()}";
        // The widget is always "any"; data goes in as a plain string, so malformed data such as
        // "not json" still reaches the board inside a valid file.
        File.WriteAllText(file, JsonSerializer.Serialize(new { widget = "any", verb, data }));
        File.Move(file, file + ".json");
    }

    private static JsonElement? Card(string id)
    {
        // A missing card, or one read mid-write, yields null instead of throwing, so a polling
        // condition simply fails and is retried.
        try { return JsonDocument.Parse(File.ReadAllText($"{App.Board}/cards/{id}.json")).RootElement; }
        catch (Exception error) when (error is IOException or JsonException) { return null; }
    }

    /// <summary>
    /// Gives an empty string while the card does not exist yet.
    /// </summary>
    private static string Template(string id) => Card(id)?.GetProperty("template").GetString() ?? "";

    // The card's rows as titles, "+" marking a completed task.
    private static string[] Rows(string id) => Card(id) is { } card
        ? JsonDocument.Parse(card.GetProperty("data").GetString()!).RootElement.GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("title").GetString() + (i.GetProperty("completed").GetBoolean() ? "+" : "")).ToArray()
        : [];

    /// <summary>
    /// Reads the helper's stored snapshot.json, not the rendered card.
    /// </summary>
    private static string Snapshot() => File.ReadAllText(Path.Combine(Helper.WidgetDirectory, "snapshot.json"));

    [Fact]
    public void PinnedWidgetsGetCardsWithOpenTasksFirst()
    {
        App.Connect();
        Pin("small", "Small");
        Pin("medium", "Medium");
        Pin("large", "Large");
        // With the fixture, a small card shows two rows starting at Task 2, medium four, and large
        // seven.
        App.Wait(() => Rows("small").SequenceEqual(["Task 2", "Task 3"]) && Rows("medium").Length == 4 && Rows("large").Length == 7);
        Assert.DoesNotContain(Rows("large"), row => row.EndsWith("+"));
    }

    [Fact]
    public void ASyncRewritesPinnedCardsWithinASecond()
    {
        App.Connect();
        Pin("refresh", "Large");
        App.Wait(() => Rows("refresh").Length == 7);
        // One open task and none completed, so after the sync the card shrinks to a single row
        // within the 1000 ms bound.
        App.Tasks(1, 0);
        App.Helper.Request("sync").Wait();
        App.Wait(() => Rows("refresh").SequenceEqual(["Task 0"]), 1000);
        App.Tasks(7, 2);
        App.Connect();
    }

    [Fact]
    public void ResizeRerendersAndUnpinStopsCards()
    {
        App.Connect();
        Pin("resize", "Small");
        App.Wait(() => Rows("resize").Length == 2);
        Pin("resize", "Large");
        App.Wait(() => Rows("resize").Length == 7);
        // Unpinning first, then deleting the card after a pause, checks that a later sync does not
        // write the card again.
        File.Delete($"{App.Board}/resize.json");
        Thread.Sleep(500);
        File.Delete($"{App.Board}/cards/resize.json");
        App.Helper.Request("sync").Wait();
        Thread.Sleep(1000);
        Assert.Null(Card("resize"));
    }

    [Fact]
    public void AToggleShowsAtOnceAndTheHelperKeepsIt()
    {
        App.Connect();
        Pin("toggle", "Small");
        App.Wait(() => Rows("toggle").Length == 2);
        // The toggle must show within a second, before the helper has confirmed it; completing
        // Task 2 moves Task 3 to the top.
        Click("toggle", $"{{\"taskId\":\"{Task2}\"}}");
        App.Wait(() => Rows("toggle").FirstOrDefault() == "Task 3", 1000);
        var done = $"\"id\":\"{Task2}\",\"title\":\"Task 2\",\"completed\":true";
        App.Wait(() => Snapshot().Contains(done));
        // The completion must survive a full sync rather than be overwritten by it.
        App.Helper.Request("sync").Wait();
        Assert.Contains(done, Snapshot());
        Click("complete", $"{{\"taskId\":\"{Task2}\",\"completed\":false}}");
        App.Wait(() => Rows("toggle").FirstOrDefault() == "Task 2");
    }

    [Fact]
    public void AToggleTheHelperNeverAppliesLapses()
    {
        App.Connect();
        Pin("lapse", "Small");
        App.Wait(() => Rows("lapse").Length == 2);
        // With the helper stopped, the toggle is shown but never confirmed, so it carries an
        // expiry and reverts within 15 seconds.
        App.Helper.Stop();
        Click("toggle", $"{{\"taskId\":\"{Task2}\"}}");
        App.Wait(() => Rows("lapse").FirstOrDefault() == "Task 3", 1000);
        Assert.NotNull(WidgetData.NextExpiry());
        App.Wait(() => Rows("lapse").FirstOrDefault() == "Task 2", 15000);
        // Restarted so the tests that follow have a running helper.
        App.Helper.Start();
    }

    [Theory]
    [InlineData("toggle", "not json")]
    [InlineData("toggle", "{}")]
    [InlineData("toggle", "{\"taskId\":\"task-99-not-in-the-snapshot\"}")]
    [InlineData("open", "{\"taskId\":\"task-03-0123456789abcdef\"}")]
    public void BadClicksChangeNothing(string verb, string data)
    {
        App.Connect();
        var toggles = Path.Combine(Helper.WidgetDirectory, "toggles.json");
        // Null when toggles.json does not exist, so "still absent" also counts as unchanged.
        var before = File.Exists(toggles) ? File.ReadAllText(toggles) : null;
        Click(verb, data);
        // An empty actions folder means the click was consumed; the pause allows a late write to
        // land before comparing.
        App.Wait(() => Directory.GetFiles($"{App.Board}/actions").Length == 0);
        Thread.Sleep(300);
        Assert.Equal(before, File.Exists(toggles) ? File.ReadAllText(toggles) : null);
        Assert.True(App.Helper.Running);
    }

    [Fact]
    public void SignedOutAndEmptyCardsSaySo()
    {
        App.Disconnect();
        Pin("state", "Medium");
        // A signed-out card shows the connect prompt and the settings link.
        App.Wait(() => Template("state").Contains("Connect your workspace") && Template("state").Contains("vervetwodo-widgets://settings"));
        App.Tasks(0, 0);
        App.Connect();
        App.Wait(() => Template("state").Contains("No tasks."));
        App.Tasks(7, 2);
        App.Connect();
    }
}
