// Stand-in for the Windows App SDK's widget provider API and the Widget Board: a folder in which
// <id>.json {"size":"Medium"} is a pinned widget, actions/*.json a click, cards/<id>.json a card.
// The board reaches the provider as Windows does: CoGetClassObject, then IClassFactory through its vtable.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Microsoft.Windows.Widgets.Providers;

public enum WidgetSize { Small, Medium, Large }

[ComVisible(true), Guid("A6F4B0A8-3C51-4E2B-9D7E-51B0C2E6F7A1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IWidgetProvider
{
    void CreateWidget(WidgetContext widgetContext);
    void DeleteWidget(string widgetId, string customState);
    void OnActionInvoked(WidgetActionInvokedArgs actionInvokedArgs);
    void OnWidgetContextChanged(WidgetContextChangedArgs contextChangedArgs);
    void Activate(WidgetContext widgetContext);
    void Deactivate(string widgetId);
}

public sealed class WidgetContext(string id, WidgetSize size)
{
    public string Id { get; } = id;
    public WidgetSize Size { get; } = size;
}

public sealed class WidgetInfo(WidgetContext widgetContext)
{
    public WidgetContext WidgetContext { get; } = widgetContext;
}

public sealed class WidgetContextChangedArgs(WidgetContext widgetContext)
{
    public WidgetContext WidgetContext { get; } = widgetContext;
}

public sealed class WidgetActionInvokedArgs(string verb, string data)
{
    public string Verb { get; } = verb;
    public string Data { get; } = data;
}

public sealed class WidgetUpdateRequestOptions(string widgetId)
{
    public string WidgetId { get; } = widgetId;
    public string? Template { get; set; }
    public string? Data { get; set; }
    public string? CustomState { get; set; }
}

public sealed class WidgetManager
{
    private static readonly Lazy<WidgetManager> Default = new(() => new WidgetManager());
    private readonly string board = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WidgetBoard");
    private readonly Dictionary<string, WidgetSize> known;
    private readonly Timer poll;

    private WidgetManager()
    {
        Directory.CreateDirectory(Path.Combine(board, "actions"));
        Directory.CreateDirectory(Path.Combine(board, "cards"));
        known = Pinned();
        poll = new Timer(_ => Poll(), null, 250, 250);
    }

    public static WidgetManager GetDefault() => Default.Value;

    public WidgetInfo[] GetWidgetInfos() =>
        Pinned().Select(p => new WidgetInfo(new WidgetContext(p.Key, p.Value))).ToArray();

    public void UpdateWidget(WidgetUpdateRequestOptions options)
    {
        if (!File.Exists(Path.Combine(board, options.WidgetId + ".json")))
            throw new COMException("The widget is not pinned.", unchecked((int)0x80070490));
        File.WriteAllText(Path.Combine(board, "cards", options.WidgetId + ".json"), JsonSerializer.Serialize(
            new { template = options.Template, data = options.Data, customState = options.CustomState }));
    }

    private Dictionary<string, WidgetSize> Pinned()
    {
        var pinned = new Dictionary<string, WidgetSize>();
        foreach (var file in Directory.GetFiles(board, "*.json"))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                pinned[Path.GetFileNameWithoutExtension(file)] = (WidgetSize)Enum.Parse(typeof(WidgetSize), document.RootElement.GetProperty("size").GetString()!);
            }
            catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or ArgumentException) { }
        }
        return pinned;
    }

    /// <summary>
    /// This board only calls CreateWidget, DeleteWidget, OnWidgetContextChanged and
    /// OnActionInvoked. It never calls Activate or Deactivate, which the Widget Board calls as a
    /// widget is shown and hidden.
    /// </summary>
    private void Poll()
    {
        lock (known)
        {
            var pinned = Pinned();
            var actions = Directory.GetFiles(Path.Combine(board, "actions"), "*.json");
            var removed = known.Keys.Except(pinned.Keys).ToList();
            var changed = pinned.Where(p => !known.TryGetValue(p.Key, out var size) || size != p.Value).ToList();
            if (removed.Count + changed.Count + actions.Length == 0 || Provider() is not { } provider) return;

            foreach (var id in removed)
            {
                known.Remove(id);
                // The custom state is always "{}" here, whereas Windows passes the widget's saved
                // custom state.
                provider.DeleteWidget(id, "{}");
            }
            foreach (var widget in changed)
            {
                var context = new WidgetContext(widget.Key, widget.Value);
                if (known.ContainsKey(widget.Key)) provider.OnWidgetContextChanged(new WidgetContextChangedArgs(context));
                else provider.CreateWidget(context);
                known[widget.Key] = widget.Value;
            }
            foreach (var file in actions)
            {
                try
                {
                    var text = File.ReadAllText(file);
                    File.Delete(file);
                    using var document = JsonDocument.Parse(text);
                    var data = document.RootElement.GetProperty("data");
                    // Only the verb and data reach the provider here. The real arguments also
                    // carry the widget's context and custom state.
                    provider.OnActionInvoked(new WidgetActionInvokedArgs(document.RootElement.GetProperty("verb").GetString() ?? "",
                        data.ValueKind == JsonValueKind.String ? data.GetString()! : data.GetRawText()));
                }
                catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
        }
    }

    private delegate int CreateInstance(nint self, nint outer, ref Guid iid, out nint instance);

    /// <summary>The provider that the program registered, or null while none is.</summary>
    private static IWidgetProvider? Provider()
    {
        Guid clsid = Manifest.WidgetProvider.GUID, factoryIid = new("00000001-0000-0000-C000-000000000046"), iid = typeof(IWidgetProvider).GUID;
        if (CoGetClassObject(ref clsid, 4 /* CLSCTX_LOCAL_SERVER */, 0, ref factoryIid, out nint factory) != 0) return null;
        try
        {
            var create = Marshal.GetDelegateForFunctionPointer<CreateInstance>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 3 * IntPtr.Size));
            if (create(factory, 0, ref iid, out nint instance) != 0) return null;
            try { return (IWidgetProvider)Marshal.GetObjectForIUnknown(instance); }
            finally { Marshal.Release(instance); }
        }
        finally { Marshal.Release(factory); }
    }

    [DllImport("libstandin.so")]
    private static extern int CoGetClassObject(ref Guid clsid, uint context, nint server, ref Guid iid, out nint factory);
}
