using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Companion;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LastCollection", "Companion.Tests")]

// Runs the collection "Last" last: under Mono, a second Main in one process gets no async continuations.
public sealed class LastCollection : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName == "Last");
}

// The program as Main runs it, in this process, its folders in a temporary one. Scheme handlers
// and the browser append what they open to the file "opened" there.
static class App
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Data = Path.Combine(Root, "data"), Board = Path.Combine(Data, "WidgetBoard");
    private static readonly string Opened = Path.Combine(Root, "opened");
    public static readonly Server Web = new();
    public static SettingsForm? Onboarding;
    private static Thread? main;

    static App()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("BROWSER", Root + "/record");
        Directory.CreateDirectory(Data + "/applications");
        File.WriteAllText(Root + "/record", $"#!/bin/sh\necho \"$1\" >> {Opened}\n");
        Process.Start("chmod", $"+x {Root}/record")!.WaitForExit();
        Settings.Set("updateServer", Web.Origin);
        Tasks(7, 2);
    }

    public static Helper Helper => Get<Helper>("helper");
    public static SettingsForm? Window => Get<SettingsForm?>("settings");

    public static void Start()
    {
        if (main is { IsAlive: true }) return;
        bool first = main is null;
        main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        Wait(() => Get<NotifyIcon?>("tray") is { Visible: true } && Helper.Running);
        // Ui runs once the message loop does, after Main has handled its own activation.
        if (Ui(() => first)) Onboarding = Window;
    }

    public static void Quit()
    {
        Click("Quit");
        Assert.True(main!.Join(10000));
    }

    public static T Get<T>(string field) => (T)typeof(Program).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public static T Ui<T>(Func<T> run) => (T)Get<Control>("ui").Invoke(run);

    public static void Wait(Func<bool> condition, int milliseconds = 10000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); !condition(); Thread.Sleep(50))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }

    public static ToolStripItem[] Menu() => Ui(() => Get<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray());

    public static string Status() => Menu()[0].Text;

    public static void Click(string item) => Ui(() => { Menu().First(i => i.Text == item).PerformClick(); return 0; });

    // The settings window's controls of a type, the window opened from the tray if need be.
    public static T[] Controls<T>() where T : Control
    {
        if (Window is not { IsDisposed: false }) Click("Settings");
        return Ui(() => Descendants(Window!).OfType<T>().ToArray());
    }

    private static IEnumerable<Control> Descendants(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    public static void Press(string button) => Ui(() => { Controls<Button>().First(b => b.Text == button).PerformClick(); return 0; });

    public static void Submit(string origin, string code)
    {
        Ui(() => Controls<TextBox>()[0].Text = origin);
        Ui(() => Controls<TextBox>()[1].Text = code);
        Press("Connect");
    }

    // Connected to Web through the settings window, and synced with what it serves now.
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
        Wait(() => !Helper.Status.Authenticated && Controls<TextBox>().Length == 2);
    }

    // Serves a workspace's tasks, the completed ones first.
    public static void Tasks(int open, int done) => Web.Put("/tasks.json", System.Text.Json.JsonSerializer.Serialize(
        Enumerable.Range(0, open + done).Select(i => new { id = $"task-{i:D2}-0123456789abcdef", title = $"Task {i}", completed = i < done })));

    // Makes the recorder the handler of a scheme, or with register false, none.
    public static void Handle(string scheme, bool register = true)
    {
        var file = $"{Data}/applications/{scheme}.desktop";
        File.Delete(file);
        if (!register) return;
        File.WriteAllText(file, $"[Desktop Entry]\nType=Application\nName=r\nExec={Root}/record %u\nMimeType=x-scheme-handler/{scheme};\n");
        Process.Start("xdg-mime", $"default {scheme}.desktop x-scheme-handler/{scheme}")!.WaitForExit();
    }

    // Takes the next target that a handler or the browser opened.
    public static string Next()
    {
        Wait(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains('\n'));
        var lines = File.ReadAllLines(Opened);
        File.WriteAllLines(Opened, lines.Skip(1));
        return lines[0];
    }

    // Launches Companion.exe as a user does; with temp, with folders of its own.
    public static Process Launch(string argument, string? temp = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.GetDirectoryName(typeof(Program).Assembly.Location)}/Companion.exe\" \"{argument}\"") { UseShellExecute = false };
        if (temp is not null) start.EnvironmentVariables["TMPDIR"] = start.EnvironmentVariables["XDG_DATA_HOME"] = start.EnvironmentVariables["XDG_CONFIG_HOME"] = temp;
        return Process.Start(start)!;
    }

    // A second launch while the program runs here: it exits at once.
    public static void Open(string uri)
    {
        using var second = Launch(uri);
        Assert.True(second.WaitForExit(10000));
        Assert.Equal(0, second.ExitCode);
    }
}

// An HTTP server on this machine; a null body breaks off mid-response.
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

    public void Put(string path, string text) => files[path] = System.Text.Encoding.UTF8.GetBytes(text);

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
