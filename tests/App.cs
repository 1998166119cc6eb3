using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Companion;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LastCollection", "Companion.Tests")]

/// <summary>
/// Runs the collection named Last after the others: it quits and restarts Main, and under Mono a
/// second Main in one process gets no async continuations on its UI thread.
/// </summary>
public sealed class LastCollection : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName == "Last");
}

/// <summary>
/// The program as Main starts it, in this process, with its folders, scheme handlers and servers
/// in a temporary folder. Handlers and the browser append what they open to Opened.
/// </summary>
static class App
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Data = Path.Combine(Root, "data");
    public static readonly string Board = Path.Combine(Data, "WidgetBoard");
    public static readonly string Opened = Path.Combine(Root, "opened");
    public static readonly Server Web = new();
    public static SettingsForm? Onboarding;
    private static Thread? main;

    static App()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Data, "applications"));
        File.WriteAllText(Path.Combine(Root, "record"), $"#!/bin/sh\necho \"$1\" >> {Opened}\n");
        Process.Start("chmod", $"+x {Root}/record")!.WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Root, "record"));
        Settings.Set("updateServer", Web.Origin);
        Tasks(7, 2);
    }

    public static Helper Helper => Get<Helper>("helper");
    public static Updater Updater => Get<Updater>("updater");
    public static SettingsForm? Window => Get<SettingsForm?>("settings");

    public static void Start()
    {
        if (main is { IsAlive: true }) return;
        bool first = main is null;
        main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Wait(() => Get<NotifyIcon?>("tray") is { Visible: true } && Helper.Running);
        // Runs once the message loop does, after Main has handled its own activation.
        if (Ui(() => first)) Onboarding = Window;
    }

    /// <summary>Quit from the tray menu; Main returns.</summary>
    public static void Quit()
    {
        Click("Quit");
        Assert.True(main!.Join(10000));
    }

    public static T Get<T>(string field) => (T)typeof(Program).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public static T Ui<T>(Func<T> read) => (T)Get<Control>("ui").Invoke(read);

    public static void Wait(Func<bool> condition, int milliseconds = 10000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); !condition(); Thread.Sleep(50))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }

    public static string[] Menu() => Ui(() => Get<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());

    public static ToolStripItem Item(string text) => Ui(() => Get<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text));

    public static void Click(string menuItem) => Ui(() => { Item(menuItem).PerformClick(); return 0; });

    /// <summary>The settings window's controls of a type, opened from the tray if need be.</summary>
    public static T[] Controls<T>() where T : Control
    {
        if (Window is not { IsDisposed: false }) Click("Settings");
        return Ui(() => Descendants(Window!).OfType<T>().ToArray());
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    public static void Press(string button) => Ui(() => { Controls<Button>().First(b => b.Text == button).PerformClick(); return 0; });

    /// <summary>Types an origin and code into the settings window and presses Connect.</summary>
    public static void Submit(string origin, string code)
    {
        Ui(() => Controls<TextBox>()[0].Text = origin);
        Ui(() => Controls<TextBox>()[1].Text = code);
        Press("Connect");
    }

    /// <summary>Connected to Web, and synced with what it serves now.</summary>
    public static void Connect()
    {
        Start();
        if (!Helper.Status.Authenticated) Submit(Web.Origin, "code");
        Wait(() => Helper.Status.Authenticated);
        Helper.Request("sync").Wait();
    }

    public static void Disconnect()
    {
        Start();
        _ = Helper.Request("disconnect");
        Wait(() => !Helper.Status.Authenticated && Ui(() => Controls<TextBox>().Length) == 2);
    }

    /// <summary>Serves a workspace with open and completed tasks, open ones last.</summary>
    public static void Tasks(int open, int done) =>
        Web.Put("/tasks.json", System.Text.Json.JsonSerializer.Serialize(Enumerable.Range(0, open + done)
            .Select(i => new { id = $"task-{i:D2}-0123456789abcdef", title = $"Task {i}", completed = i < done })));

    /// <summary>Runs a scheme's handler: what it opens goes to Opened.</summary>
    public static void Register(string scheme)
    {
        File.WriteAllText(Path.Combine(Data, "applications", scheme + ".desktop"),
            $"[Desktop Entry]\nType=Application\nName={scheme}\nExec={Root}/record %u\nMimeType=x-scheme-handler/{scheme};\n");
        Process.Start("xdg-mime", $"default {scheme}.desktop x-scheme-handler/{scheme}")!.WaitForExit();
    }

    public static void Unregister(string scheme) => File.Delete(Path.Combine(Data, "applications", scheme + ".desktop"));

    /// <summary>The next target opened by a handler or the browser.</summary>
    public static string NextOpened()
    {
        Wait(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains('\n'));
        var line = File.ReadAllLines(Opened)[0];
        File.WriteAllLines(Opened, File.ReadAllLines(Opened).Skip(1));
        return line;
    }

    /// <summary>Launches Companion.exe with a URI while the program runs here.</summary>
    public static void Open(string uri)
    {
        using var second = Launch(uri);
        Assert.True(second.WaitForExit(10000));
        Assert.Equal(0, second.ExitCode);
    }

    /// <summary>Runs Companion.exe with mono, as a user launches it.</summary>
    public static Process Launch(string argument, string? temp = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.GetDirectoryName(typeof(Program).Assembly.Location)}/Companion.exe\" \"{argument}\"") { UseShellExecute = false };
        if (temp is not null) start.EnvironmentVariables["TMPDIR"] = start.EnvironmentVariables["XDG_DATA_HOME"] = start.EnvironmentVariables["XDG_CONFIG_HOME"] = temp;
        return Process.Start(start)!;
    }
}

/// <summary>An HTTP server on this machine; a null file breaks off mid-response.</summary>
sealed class Server
{
    private readonly ConcurrentDictionary<string, byte[]?> files = new();
    private readonly HttpListener listener = new();

    public Server()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Origin = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
    }

    public string Origin { get; }

    public void Put(string path, string text) => files[path] = Encoding.UTF8.GetBytes(text);

    public void Put(string path, byte[]? body) => files[path] = body;

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        if (!files.TryGetValue(context.Request.Url.AbsolutePath, out var body)) response.StatusCode = 404;
        else if (body is null)
        {
            response.ContentLength64 = 100_000;
            response.OutputStream.Write(new byte[10], 0, 10);
            response.Abort();
            return;
        }
        else response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
