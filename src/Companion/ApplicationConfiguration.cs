namespace Companion;

/// <summary>
/// What the Windows Forms generator writes on newer .NET; net48 has no generator for it.
/// </summary>
static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
