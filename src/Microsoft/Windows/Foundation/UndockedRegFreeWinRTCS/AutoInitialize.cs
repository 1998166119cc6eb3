using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class AutoInitialize
{
    /// <summary>
    /// Loads the Windows App SDK runtime before any of its types is used; a failed HRESULT throws.
    /// </summary>
    [ModuleInitializer]
    internal static void AccessWindowsAppSDK() => Marshal.ThrowExceptionForHR(NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
}
