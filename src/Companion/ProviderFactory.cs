/*
 * Acts as the COM class factory that hands the one shared WidgetProvider to every CreateInstance
 * call as a WinRT object. The object is queried for the requested interface.
 */
using System.Runtime.InteropServices;
using Microsoft.Windows.Widgets.Providers;
using WinRT;

namespace Companion;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
sealed class ProviderFactory(WidgetProvider provider) : IClassFactory {
    public int CreateInstance(nint outer, ref Guid iid, out nint instance) {
        instance = 0;
        // Aggregation is refused with this HRESULT, and instance stays zero.
        if (outer != 0) return unchecked((int)0x80040110);
        // MarshalInspectable, not Marshal.GetComInterfaceForObject: the
        // provider is handed out as a WinRT (IInspectable) object.
        var p = MarshalInspectable<IWidgetProvider>.FromManaged(provider);
        // The local reference is released in every case; on success the caller keeps the reference
        // that QueryInterface added.
        try { return Marshal.QueryInterface(p, ref iid, out instance); }
        finally { Marshal.Release(p); }
    }
    /// <summary>
    /// Always returns success without tracking locks.
    /// </summary>
    public int LockServer(bool locked) => 0;
}
