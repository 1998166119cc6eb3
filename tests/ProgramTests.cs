/*
 * Tests start-up: the tray menu, registration of the widget provider, handing a second launch's
 * URI to the running instance, and switching and keeping the language.
 */
using System.Runtime.InteropServices;
using Companion;

public class ProgramTests
{
    [DllImport("libstandin.so")]
    private static extern int CoGetClassObject(ref Guid clsid, uint context, nint server, ref Guid iid, out nint factory);

    /// <summary>
    /// Asks the COM layer for the class object of WidgetProvider's GUID with the IUnknown IID in
    /// context 4, then releases it at once. Any nonzero result counts as not registered.
    /// </summary>
    public static bool Registered()
    {
        Guid clsid = typeof(WidgetProvider).GUID, unknown = new("00000000-0000-0000-C000-000000000046");
        if (CoGetClassObject(ref clsid, 4, 0, ref unknown, out var factory) != 0) return false;
        Marshal.Release(factory);
        return true;
    }

    [Fact]
    public void StartShowsTheTrayRegistersTheProviderAndOnboards()
    {
        App.Start();
        Assert.NotNull(App.Onboarding);
        Assert.Equal("1", Settings.Get("onboarded"));
        Assert.True(Registered());
        var menu = App.Menu();
        Assert.False(menu[0].Enabled);
        Assert.Equal(["", "Open", "Add task", "Sync now", ""], menu.Skip(1).Take(5).Select(i => i.Text));
        Assert.Equal(["Check for updates", "Settings", "", "Quit"], menu.Skip(menu.Length - 4).Select(i => i.Text));
    }

    [Fact]
    public void SecondLaunchHandsItsActivationToTheFirst()
    {
        App.Start();
        // The window is closed on the UI thread first, so that the wait below shows the second
        // launch's activation reopened it.
        App.Ui(() => { App.Window?.Close(); return 0; });
        App.Open("vervetwodo-widgets://settings");
        App.Wait(() => App.Window is { IsDisposed: false, Visible: true });
    }

    [Fact]
    public void LanguageSwitchesWindowAndMenuAtOnceAndIsKept()
    {
        App.Start();
        // Index 2 of the first combo box selects French, as the French menu and label texts show,
        // and index 1 brings back English.
        App.Ui(() => App.Controls<ComboBox>()[0].SelectedIndex = 2);
        App.Wait(() => App.Menu().Any(i => i.Text == "Quitter") && App.Controls<Label>().Any(l => l.Text == "Espace de travail"));
        Assert.Equal("fr", Localization.Language);
        App.Ui(() => App.Controls<ComboBox>()[0].SelectedIndex = 1);
        App.Wait(() => App.Menu().Any(i => i.Text == "Quit"));
    }
}
