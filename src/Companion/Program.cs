/*
 * Runs a single-instance tray companion that serves the widget provider to COM and reacts to
 * activations. Main rejects a second instance, then creates a hidden control so that events from
 * other threads are posted to the UI thread. It registers the provider's class factory and builds
 * the tray and its menu. It handles the launch activation, schedules update checks and runs the
 * message loop until Quit. The menu, the settings window and the events all share the static
 * helper, updater, tray and ui.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.Widgets.Providers;
using Windows.ApplicationModel.Activation;
using WinRT;

namespace Companion;

static class Program {
    static readonly Helper helper = new();
    static readonly Updater updater = new();
    /// <summary>
    /// Null until Main creates it; BuildMenu does nothing while it is null.
    /// </summary>
    static NotifyIcon? tray;
    /// <summary>
    /// Holds the one settings window, which is reused until it is disposed.
    /// </summary>
    static SettingsForm? settings;
    static WidgetProvider? provider;
    static System.Windows.Forms.Control? ui;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(ref Guid clsid,
        [MarshalAs(UnmanagedType.IUnknown)] object factory, uint context, uint flags, out uint cookie);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint cookie);

    [STAThread]
    static int Main() {
        // Single instance: a secondary launch redirects its activation to the
        // instance that owns the key and exits.
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        // The first process to register "main" owns it; later launches find that process instead.
        var instance = AppInstance.FindOrRegisterForKey("main");
        if (!instance.IsCurrent) {
            // Waiting keeps this process alive until the redirect completes; then it exits with 0.
            instance.RedirectActivationToAsync(args).AsTask().Wait();
            return 0;
        }

        ApplicationConfiguration.Initialize();

        provider = new WidgetProvider();

        // A hidden control used to marshal callbacks onto the UI thread.
        ui = new System.Windows.Forms.Control();
        // BeginInvoke needs a window handle, so the handle is forced into existence before any
        // callback can be posted.
        ui.CreateControl();

        // Redirected launches from later instances arrive here and are queued onto the UI thread.
        instance.Activated += (_, args) => ui.BeginInvoke(() => Handle(args));

        Guid clsid = typeof(WidgetProvider).GUID;
        // With multiple use, one registration serves every activation request; the cookie is kept
        // so the finally block can revoke it.
        int hr = CoRegisterClassObject(ref clsid, new ProviderFactory(provider),
            4 /* CLSCTX_LOCAL_SERVER */, 1 /* REGCLS_MULTIPLEUSE */, out uint cookie);
        // A failing HRESULT throws here, before any tray icon exists.
        Marshal.ThrowExceptionForHR(hr);

        helper.Changed += () => ui.BeginInvoke(BuildMenu);
        updater.Changed += () => ui.BeginInvoke(BuildMenu);
        // Changes raised before the tray exists are harmless, because BuildMenu returns while tray
        // is null and the call below catches up.
        helper.Start();

        tray = new NotifyIcon {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!, Visible = true
        };
        tray.MouseClick += (_, e) => {
            if (e.Button == MouseButtons.Left) ShowSettings();
        };
        BuildMenu();

        // The activation that started this instance is handled here too.
        Handle(args);
        updater.Check(false);

        // Check for updates every hour.
        using var check = new System.Windows.Forms.Timer { Interval = 3_600_000 };
        check.Tick += (_, _) => updater.Check(false);
        check.Start();

        // After resuming from sleep, request a sync.
        SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) _ = helper.SafeRequest("sync"); };

        try {
            // No main form is passed, so the loop runs until Application.Exit from the Quit item.
            Application.Run();
        } finally {
            tray.Visible = false;
            _ = CoRevokeClassObject(cookie);
            helper.Stop();
        }
        return 0;
    }

    /// <summary>
    /// Protocol URIs that Router accepts are acted on; any other activation only matters for
    /// onboarding.
    /// </summary>
    static void Handle(AppActivationArguments args) {
        if (args.Kind == ExtendedActivationKind.Protocol &&
            args.Data is IProtocolActivatedEventArgs p &&
            Router.Parse(p.Uri) is { } action)
        {
            // ShowSettings is handled here because it opens a window in this process, not an
            // external target.
            if (action is Router.ShowSettings) ShowSettings();
            else Router.Route(action);
            return;
        }
        if (args.Kind == ExtendedActivationKind.Launch && !helper.Status.Authenticated
            && Settings.Get("onboarded") is null)
        {
            // The flag is set before the window opens, so the onboarding prompt appears on one
            // launch only.
            Settings.Set("onboarded", "1");
            ShowSettings();
        }
    }

    static void ShowSettings() {
        if (settings is { IsDisposed: false }) { settings.Activate(); return; }
        // After a settings change, the callback refreshes the tray menu and every widget.
        settings = new SettingsForm(helper, updater, () => {
            BuildMenu();
            provider?.RefreshAll();
        });
        settings.Show();
        settings.Activate();
    }

    static void BuildMenu() {
        if (tray is null) return;
        var st = helper.Status;
        // Precedence: a stopped helper wins; if authenticated, then syncing, then a non-empty
        // error, then connected with a pluralised task count; otherwise disconnected.
        string text = !helper.Running ? Localization.L("status.stopped")
            : st.Authenticated ? (st.Busy ? Localization.L("status.syncing")
            : st.Error is { Length: > 0 } ? Localization.L("status.failed")
            : Localization.Plural("status.connected", st.Tasks))
            : Localization.L("status.disconnected");
        // Caps the tooltip at 127 characters; for example, a 10-character name with a
        // 200-character status is cut to 127, while shorter text is kept whole.
        tray.Text = $"{Localization.L("app.name")} — {text}"[..Math.Min(127, Localization.L("app.name").Length + 3 + text.Length)];

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem(text) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localization.L("menu.open"), null, (_, _) => Router.Route(new Router.Open()));
        menu.Items.Add(Localization.L("menu.add"), null, (_, _) => Router.Route(new Router.Add()));
        // Syncing needs a signed-in account, so the item stays disabled until then.
        menu.Items.Add(Localization.L("menu.sync"), null, (_, _) => helper.SafeRequest("sync"))
            .Enabled = st.Authenticated;
        menu.Items.Add(new ToolStripSeparator());
        // The install item appears only when an update is available; a null version gives an empty
        // string.
        if (updater.Current == Updater.State.Available)
            menu.Items.Add(Localization.L("menu.update", updater.AvailableVersion ?? ""), null,
                (_, _) => updater.Install());
        menu.Items.Add(Localization.L("menu.checkUpdates"), null,
            (_, _) => { ShowSettings(); updater.Check(manual: true); });
        menu.Items.Add(Localization.L("menu.settings"), null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localization.L("menu.quit"), null, (_, _) => Application.Exit());

        var previous = tray.ContextMenuStrip;
        tray.ContextMenuStrip = menu;
        // The new strip is attached before the old one is disposed, so the tray never holds a
        // disposed menu.
        previous?.Dispose();
    }
}
