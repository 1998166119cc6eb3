/*
 * Quits a connected program and checks that the tray icon is hidden, the provider is unregistered
 * and the helper has stopped, then starts again and waits for the connected status with seven open
 * tasks and the same window object as before.
 */
using Companion;

[Collection("Last")]
public class LastTests
{
    [Fact]
    public void QuitEndsTheProgramAndARestartStaysConnectedWithoutOnboarding()
    {
        App.Connect();
        var tray = App.Get<NotifyIcon>("tray");
        var window = App.Window;
        App.Quit();
        Assert.False(tray.Visible);
        Assert.False(ProgramTests.Registered());
        Assert.False(App.Helper.Running);

        App.Start();
        App.Wait(() => App.Status() == "Connected: 7 open tasks");
        Assert.Same(window, App.Window);
    }
}
