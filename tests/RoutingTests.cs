/*
 * Checks where Router sends widget URIs: to the preview scheme while it has a handler, otherwise
 * to the web+ scheme, otherwise to the web address with widget=1. App.Handle turns a scheme's
 * handler on or off, and App.Next gives the next URI opened. Also checks which URIs Parse accepts.
 */
using Companion;

public class RoutingTests
{
    /// <summary>
    /// This id is 24 characters long, inside the 16 to 128 characters that Parse accepts below.
    /// </summary>
    private const string Id = "task-02-0123456789abcdef";

    [Fact]
    public void ATaskOpensInThePreviewThenTheWebAppThenTheWeb()
    {
        App.Start();
        App.Handle("vervetwodo-preview");
        App.Handle("web+vervetwodo");
        App.Open($"vervetwodo-widgets://task?id={Id}");
        Assert.Equal($"vervetwodo-preview://task?id={Id}", App.Next());
        // Removing the preview handler makes the same URI fall through to the web+ scheme, and
        // removing that one leads to the web address.
        App.Handle("vervetwodo-preview", false);
        App.Open($"vervetwodo-widgets://task?id={Id}");
        Assert.Equal($"web+vervetwodo://task?id={Id}", App.Next());
        App.Handle("web+vervetwodo", false);
        App.Open($"vervetwodo-widgets://task?id={Id}");
        Assert.Equal($"https://tasks.example/?task={Id}&widget=1", App.Next());
    }

    [Fact]
    public void OpenAndAddRouteFromTheSchemeAndTheTray()
    {
        App.Start();
        App.Handle("vervetwodo-preview");
        App.Open("vervetwodo-widgets://add");
        Assert.Equal("vervetwodo-preview://add", App.Next());
        App.Click("Open");
        Assert.Equal("vervetwodo-preview://open", App.Next());
        App.Handle("vervetwodo-preview", false);
    }

    [Fact]
    public void OpenInWebIsKeptAndFollowed()
    {
        App.Start();
        App.Handle("vervetwodo-preview");
        // Index 2 of the second combo box sets Router.Target to "web", so Add task goes to the web
        // even while the preview scheme is handled. Index 0 resets it afterwards.
        App.Ui(() => App.Controls<ComboBox>()[1].SelectedIndex = 2);
        Assert.Equal("web", Router.Target);
        App.Click("Add task");
        Assert.Equal("https://tasks.example/?new=1&widget=1", App.Next());
        App.Ui(() => App.Controls<ComboBox>()[1].SelectedIndex = 0);
        App.Handle("vervetwodo-preview", false);
    }

    [Fact]
    public void AUriLaunchWithNoneRunningStartsTheProgramAndIsHandledThere()
    {
        // The launch runs in its own new folder under App.Root, not the shared one.
        var alone = Directory.CreateDirectory(Path.Combine(App.Root, "alone")).FullName;
        using var program = App.Launch("vervetwodo-widgets://open", alone);
        try
        {
            // The open action comes out as the web address, and the launched program keeps running
            // after handling it.
            Assert.Equal("https://tasks.example/?widget=1", App.Next());
            Assert.False(program.HasExited);
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void ParseTakesOnlyWellFormedUrisOfTheWidgetsScheme()
    {
        Router.Action? Parse(string uri) => Router.Parse(new Uri(uri));
        // Only the first id parameter counts, and other parameters are ignored. The 16-character
        // id and the 128-character id are accepted, while 15 and 129 characters are rejected
        // below.
        Assert.Equal(new Router.OpenTask(new string('a', 16)), Parse($"vervetwodo-widgets://task?x=1&id={new string('a', 16)}&id=other-id-is-ignored"));
        Assert.Equal(new Router.OpenTask(new string('-', 128)), Parse($"vervetwodo-widgets://task?id={new string('-', 128)}"));
        Assert.Equal(new Router.Open(), Parse("vervetwodo-widgets://open"));
        Assert.Null(Parse($"vervetwodo-widgets://task?id={new string('a', 15)}"));
        Assert.Null(Parse($"vervetwodo-widgets://task?id={new string('a', 129)}"));
        // An encoded slash in the id makes the URI invalid.
        Assert.Null(Parse($"vervetwodo-widgets://task?id={Id}%2F"));
        Assert.Null(Parse("vervetwodo-widgets://task"));
        Assert.Null(Parse($"vervetwodo-preview://task?id={Id}"));
        // Too long a URI is rejected even for open, which takes no id.
        Assert.Null(Parse($"vervetwodo-widgets://open?pad={new string('a', 4096)}"));
    }
}
