/*
 * Starts the sync helper found beside the program's assembly, with the widget folder as its
 * argument, and talks to it in JSON lines. Request gives each call a rising id, stores a
 * TaskCompletionSource under that id in pending and writes {id, method, params}. A background
 * thread reads every output line: a status line replaces Status and raises Changed, and a reply
 * completes the waiting request with its error text or with null. When output ends, every request
 * still waiting fails with the stopped message and Changed fires once more. Request needs a
 * running Start first, or it throws HelperException.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Companion;

/// <summary>What the helper last reported: Tasks counts open tasks, LastSuccessAt is Unix ms.</summary>
sealed record HelperStatus(bool Authenticated = false, bool Busy = false, string? Error = null,
    int Tasks = 0, string? Origin = null, long LastSuccessAt = 0);

/// <summary>An error reply from the helper, or a request while it is not running.</summary>
sealed class HelperException(string message) : Exception(message);

/// <summary>Runs the sync helper program and talks to it in JSON lines on its input and output.</summary>
sealed class Helper
{
    public static string WidgetDirectory => Path.Combine(Settings.Folder, "Widgets");

    /// <summary>
    /// Each entry is taken out by exactly one TryRemove, either by the reader or by a failed write,
    /// so each reply is set at most once.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string?>> pending = new();
    private Process? process;
    private int next;

    /// <summary>Raised, off the UI thread, for each status line and when the helper exits.</summary>
    public event Action? Changed;

    public HelperStatus Status { get; private set; } = new();

    public bool Running => process is { HasExited: false };

    public void Start()
    {
        try
        {
            // UseShellExecute must be off for standard input and output to be redirected.
            process = Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(Helper).Assembly.Location)!, "SyncHelper.exe"))
            {
                ArgumentList = { WidgetDirectory },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
        }
        catch (Win32Exception)
        {
            // A missing helper leaves Running false, which the tray and settings show as stopped.
            return;
        }
        var started = process!;
        // The thread is handed this process, so it keeps reading it even if a later Start replaces
        // the field.
        new Thread(() => Read(started)) { IsBackground = true }.Start();
    }

    /// <summary>Closes the helper's input, which ends it.</summary>
    public void Stop()
    {
        if (process is not { } running) return;
        try
        {
            running.StandardInput.Close();
            if (!running.WaitForExit(3000)) running.Kill();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception) { }
    }

    public async Task Request(string method, Dictionary<string, string>? parameters = null)
    {
        if (process is not { HasExited: false } running) throw new HelperException(Localization.L("status.stopped"));
        // Continuations run asynchronously so that the awaiting caller does not run on the reader
        // thread inside SetResult and hold up the next line.
        var reply = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id = Interlocked.Increment(ref next);
        // The entry is stored before the line is written, so a fast reply finds it.
        pending[id] = reply;
        try
        {
            // The lock keeps the lines of concurrent requests from interleaving.
            lock (pending)
            {
                running.StandardInput.WriteLine(JsonSerializer.Serialize(new { id, method, @params = parameters ?? new() }));
                running.StandardInput.Flush();
            }
        }
        catch (IOException)
        {
            pending.TryRemove(id, out _);
            throw new HelperException(Localization.L("status.stopped"));
        }
        if (await reply.Task is { } error) throw new HelperException(error);
    }

    public async Task SafeRequest(string method, Dictionary<string, string>? parameters = null)
    {
        try
        {
            await Request(method, parameters);
        }
        catch (HelperException) { }
    }

    private void Read(Process started)
    {
        while (started.StandardOutput.ReadLine() is { } line)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.TryGetProperty("status", out var status))
                {
                    Status = status.Deserialize<HelperStatus>(WidgetData.Json) ?? new();
                    Changed?.Invoke();
                }
                else if (root.TryGetProperty("id", out var id) && pending.TryRemove(id.GetInt32(), out var reply))
                {
                    // An error property that is JSON null still fails the request, with an empty
                    // message.
                    reply.SetResult(root.TryGetProperty("error", out var error) ? error.GetString() ?? "" : null);
                }
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { }
        }
        // Waiting for exit makes Running false before the final Changed is raised.
        started.WaitForExit();
        foreach (var id in pending.Keys)
        {
            if (pending.TryRemove(id, out var reply)) reply.SetResult(Localization.L("status.stopped"));
        }
        Changed?.Invoke();
    }
}
