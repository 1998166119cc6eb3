/*
 * Keeps Windows widgets in step with a snapshot file by remembering each widget context the host
 * reports and rebuilding that widget's card from WidgetData on every lifecycle call or refresh.
 * Changes to snapshot.json are debounced before all widgets refresh. A second timer refreshes
 * again just after the next expiry that WidgetData reports. Toggle and complete actions write
 * through WidgetData and then refresh every widget.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.Widgets.Providers;

namespace Companion;

[ComVisible(true), Guid("8E3CA270-6827-43B9-BED2-13E3E5041AF9")]
public sealed class WidgetProvider : IWidgetProvider
{
    private readonly ConcurrentDictionary<string, Context> contexts = new();
    private readonly FileSystemWatcher watcher;
    private readonly Timer debounce;
    private readonly Timer expire;

    /// <summary>
    /// Seeds the map with widgets the manager already lists, so a file change also refreshes them
    /// before the host calls back.
    /// </summary>
    public WidgetProvider()
    {
        foreach (var info in WidgetManager.GetDefault().GetWidgetInfos())
        {
            Remember(info.WidgetContext);
        }

        Directory.CreateDirectory(Helper.WidgetDirectory);
        debounce = new Timer(_ => RefreshAll(), null, Timeout.Infinite, Timeout.Infinite);
        expire = new Timer(_ => RefreshAll(), null, Timeout.Infinite, Timeout.Infinite);
        watcher = new FileSystemWatcher(Helper.WidgetDirectory, "snapshot.json") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
        // Each event re-arms the same one-shot timer, so a burst of events yields a single refresh
        // 250 ms after the last one.
        watcher.Changed += (_, _) => debounce.Change(250, Timeout.Infinite);
        watcher.Created += (_, _) => debounce.Change(250, Timeout.Infinite);
        watcher.Deleted += (_, _) => debounce.Change(250, Timeout.Infinite);
        watcher.Renamed += (_, _) => debounce.Change(250, Timeout.Infinite);
        watcher.EnableRaisingEvents = true;
    }

    private Context Remember(WidgetContext context)
    {
        // The size is kept as its enum name, which Update matches to pick a row count.
        Context value = new(context.Id, context.Size.ToString());
        contexts[value.Id] = value;
        return value;
    }

    public void CreateWidget(WidgetContext context) => Update(Remember(context));
    public void DeleteWidget(string widgetId, string customState) => contexts.TryRemove(widgetId, out _);
    public void Activate(WidgetContext context) => Update(Remember(context));
    public void Deactivate(string widgetId) { }
    public void OnWidgetContextChanged(WidgetContextChangedArgs args) => Update(Remember(args.WidgetContext));

    public void OnActionInvoked(WidgetActionInvokedArgs args)
    {
        if (args.Verb is not ("toggle" or "complete"))
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(args.Data);
            // Completed defaults to true, and only an explicit JSON false clears it. For example,
            // {"taskId":"a"} gives true, and "completed":"no" is a string, not False, so it also
            // gives true.
            bool complete = !document.RootElement.TryGetProperty("completed", out JsonElement boolean) || boolean.ValueKind != JsonValueKind.False;
            WidgetData.Toggle(document.RootElement.GetProperty("taskId").GetString() ?? "", complete);
            RefreshAll();
        }
        catch (Exception error) when (error is JsonException or IOException or InvalidDataException or KeyNotFoundException or InvalidOperationException) { }
    }

    public void RefreshAll()
    {
        foreach (Context context in contexts.Values)
        {
            Update(context);
        }
        if (WidgetData.NextExpiry() is DateTime expiry)
        {
            // An expiry 2 s ahead arms the timer for 2500 ms. A past expiry clamps to 0 and fires
            // at once.
            expire.Change((long)Math.Clamp((expiry - DateTime.UtcNow).TotalMilliseconds + 500, 0, int.MaxValue), Timeout.Infinite);
        }
    }

    private static void Update(Context context)
    {
        try
        {
            Snapshot snapshot = WidgetData.Read();
            // Small shows 2 rows, Large shows 7, and any other size shows 4.
            int rows = context.Size switch { "Small" => 2, "Large" => 7, _ => 4 };
            CardRow[] items = WidgetData.CardRows(snapshot, rows);
            WidgetManager.GetDefault().UpdateWidget(new WidgetUpdateRequestOptions(context.Id)
            {
                Template = WidgetData.Card(snapshot, items),
                Data = JsonSerializer.Serialize(new { items }, WidgetData.Json),
                CustomState = "{}",
            });
        }
        catch (COMException) { }
    }

    private sealed record Context(string Id, string Size);
}

/// <summary>
/// This is the standard COM class factory interface, identified by its well-known IID.
/// </summary>
[ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IClassFactory
{
    [PreserveSig] int CreateInstance(nint outer, ref Guid iid, out nint instance);
    [PreserveSig] int LockServer([MarshalAs(UnmanagedType.Bool)] bool locked);
}
