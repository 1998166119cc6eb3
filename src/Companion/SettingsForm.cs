/*
 * Builds a settings window whose controls are torn down and recreated from the current helper
 * status, updater state, language and routing preferences. The constructor subscribes Refresh to
 * both change events, and each event is marshalled to the UI thread, where it either rebuilds
 * everything or, while the connect fields are on screen, only rewrites the two status labels.
 * Build assigns fresh labels to status and update each time, so UpdateStatusLabels must run after
 * Build has created them. Connect and disconnect go through Run, which shows a wait cursor and
 * puts helper errors into the status label.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Companion;

/// <summary>
/// The control panel: workspace connection, language (live, no restart), preferences and about.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly Helper helper;
    private readonly Updater updater;
    /// <summary>
    /// Called after a language change, once the helper has been told the new locale and before this
    /// form rebuilds itself.
    /// </summary>
    private readonly Action relocalize;

    /// <summary>
    /// The single top-down panel that holds every control Build creates; since it and the form both
    /// auto-size, the window grows and shrinks to fit whichever workspace section is shown.
    /// </summary>
    private readonly FlowLayoutPanel content = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16),
    };

    /// <summary>
    /// These start as empty labels so they are never null if Refresh fires before the first Build;
    /// Build replaces both on every run.
    /// </summary>
    private Label status = new();
    private Label update = new();

    public SettingsForm(Helper helper, Updater updater, Action relocalize)
    {
        this.helper = helper;
        this.updater = updater;
        this.relocalize = relocalize;

        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        Controls.Add(content);
        // Forces handle creation, so InvokeRequired holds for change events from other threads
        // before the form shows; without a handle they would build the form on their own thread.
        _ = Handle;
        helper.Changed += Refresh;
        updater.Changed += Refresh;
        // Unsubscribing on close stops the helper and updater from calling into a form that is
        // gone.
        FormClosed += (_, _) =>
        {
            helper.Changed -= Refresh;
            updater.Changed -= Refresh;
        };
        Build();
    }

    private void Refresh()
    {
        // Events that arrive after disposal are ignored.
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            // Re-enters on the UI thread without waiting, so the thread raising the event is not
            // blocked.
            BeginInvoke(Refresh);
            return;
        }

        // Avoid rebuilding while the user is typing in the connect fields.
        if (!helper.Status.Authenticated && (content.Controls.Find("origin", true).FirstOrDefault() as TextBox) is not null)
        {
            // Only the labels change here, so text typed into the origin and code boxes survives
            // the event.
            UpdateStatusLabels();
            return;
        }

        Build();
    }

    private static Label Heading(string text)
    {
        var heading = new Label { Text = text, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold), Margin = new Padding(0, 12, 0, 4) };
        // A label does not dispose a font it is given, so the bold font goes with its heading.
        heading.Disposed += (_, _) => heading.Font.Dispose();
        return heading;
    }

    /// <summary>
    /// A maximum width of 420 with height 0 lets the text wrap at 420 pixels and grow downwards.
    /// </summary>
    private static Label Note(string text) =>
        new() { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = SystemColors.GrayText };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Button Button(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Rebuilds the workspace, preferences and about sections from scratch; layout is suspended so
    /// the panel is arranged once at the end.
    /// </summary>
    private void Build()
    {
        Text = Localization.L("app.name");
        content.SuspendLayout();
        // Clear only detaches the old controls, so they are disposed to free their handles.
        var old = content.Controls.Cast<Control>().ToArray();
        content.Controls.Clear();
        foreach (var control in old)
        {
            control.Dispose();
        }

        // --- Workspace ---
        content.Controls.Add(Heading(Localization.L("settings.workspace")));
        // Created before the branch so both layouts place the same label: above the buttons when
        // connected, below the connect button otherwise.
        status = Note("");
        if (helper.Status.Authenticated)
        {
            content.Controls.Add(new Label
            {
                Text = Localization.L("settings.connectedTo", helper.Status.Origin),
                AutoSize = true,
                MaximumSize = new Size(420, 0),
            });
            content.Controls.Add(status);
            // Sync calls SafeRequest directly, so it gets no wait cursor or error text from Run;
            // disconnect goes through Run.
            content.Controls.Add(Row(
                Button(Localization.L("settings.syncNow"), async (_, _) => await helper.SafeRequest("sync")),
                Button(Localization.L("settings.disconnect"), async (_, _) => await Run(() => helper.Request("disconnect")))
            ));
        }
        else
        {
            content.Controls.Add(Note(Localization.L("settings.connectHint")));
            // The name is what Refresh searches for to tell that the connect fields are showing.
            var origin = new TextBox { Name = "origin", Width = 320, AccessibleName = Localization.L("settings.origin") };
            var code = new TextBox { Width = 320, UseSystemPasswordChar = true, AccessibleName = Localization.L("settings.code") };
            content.Controls.Add(new Label { Text = Localization.L("settings.origin"), AutoSize = true });
            content.Controls.Add(origin);
            content.Controls.Add(new Label { Text = Localization.L("settings.code"), AutoSize = true });
            content.Controls.Add(code);

            var connect = Button(Localization.L("settings.connect"), async (_, _) =>
            {
                await Run(() => helper.Request("connect", new Dictionary<string, string>
                {
                    ["origin"] = origin.Text.Trim(),
                    ["code"] = code.Text.Trim(),
                }));
                // Runs after Run returns, including when it caught a HelperException; any other
                // exception skips this line.
                code.Text = "";
            });
            // Makes Enter in either text box press Connect.
            AcceptButton = connect;
            content.Controls.Add(Row(connect));
            content.Controls.Add(status);
        }

        // --- Preferences ---
        content.Controls.Add(Heading(Localization.L("settings.preferences")));
        var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, AccessibleName = Localization.L("settings.language") };
        // Parallel to the combo items: index 2 ("Français") maps to "fr". A stored language not in
        // this list gives IndexOf -1, which leaves nothing selected.
        var languages = new[] { "system", "en", "fr" };
        language.Items.AddRange(new object[] { Localization.L("settings.language.system"), "English", "Français" });
        // Set before the handler is attached, so the initial selection does not trigger a language
        // change.
        language.SelectedIndex = Array.IndexOf(languages, Localization.Language);
        language.SelectedIndexChanged += async (_, _) =>
        {
            // Order matters: store the choice, tell the helper the resolved locale, relocalize
            // elsewhere, then rebuild this form with the new texts.
            Localization.Language = languages[language.SelectedIndex];
            await helper.SafeRequest("locale", new Dictionary<string, string> { ["locale"] = Localization.Resolved });
            relocalize();
            Build();
        };
        content.Controls.Add(Row(new Label { Text = Localization.L("settings.language"), AutoSize = true, Width = 160, Anchor = AnchorStyles.Left }, language));

        var target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, AccessibleName = Localization.L("settings.openIn") };
        var targets = new[] { "automatic", "desktop", "web" };
        target.Items.AddRange(new object[]
        {
            Localization.L("settings.openIn.automatic"), Localization.L("settings.openIn.desktop"), Localization.L("settings.openIn.web"),
        });
        // Same parallel-array scheme; the target is stored immediately with no rebuild, since no
        // text depends on it.
        target.SelectedIndex = Array.IndexOf(targets, Router.Target);
        target.SelectedIndexChanged += (_, _) => Router.Target = targets[target.SelectedIndex];
        content.Controls.Add(Row(new Label { Text = Localization.L("settings.openIn"), AutoSize = true, Width = 160, Anchor = AnchorStyles.Left }, target));

        // --- About ---
        content.Controls.Add(Heading(Localization.L("settings.about")));
        content.Controls.Add(new Label { Text = Localization.L("settings.version", Updater.Version), AutoSize = true });
        update = Note("");

        var updates = Row(Button(Localization.L("settings.checkUpdates"), async (_, _) => await updater.Check(manual: true)));
        // Because updater changes trigger a refresh, these buttons appear and disappear as the
        // updater state moves in and out of Available.
        if (updater.Current == Updater.State.Available)
        {
            updates.Controls.Add(Button(Localization.L("update.install"), async (_, _) => await updater.Install()));
            updates.Controls.Add(Button(Localization.L("update.later"), (_, _) => updater.Later()));
        }
        content.Controls.Add(updates);
        content.Controls.Add(update);

        UpdateStatusLabels();
        content.ResumeLayout();
    }

    private void UpdateStatusLabels()
    {
        var s = helper.Status;
        // Not running shows stopped; when authenticated, busy shows syncing, otherwise a
        // LastSuccessAt above zero (Unix milliseconds) is shown as a short local date and time in
        // the resolved culture, and zero gives an empty string. When not authenticated, an empty
        // error clears the text, otherwise the existing text, such as an error written by Run, is
        // kept.
        status.Text = !helper.Running
            ? Localization.L("status.stopped")
            : s.Authenticated
                ? s.Busy
                    ? Localization.L("status.syncing")
                    : s.LastSuccessAt > 0
                        ? Localization.L("settings.lastSync",
                            DateTimeOffset.FromUnixTimeMilliseconds(s.LastSuccessAt).LocalDateTime.ToString("g", System.Globalization.CultureInfo.GetCultureInfo(Localization.Resolved)))
                        : ""
                : string.IsNullOrEmpty(s.Error)
                    ? ""
                    : status.Text;

        // A null version or failure message shows as empty text rather than failing.
        update.Text = updater.Current switch
        {
            Updater.State.Checking => Localization.L("update.checking"),
            Updater.State.Downloading => Localization.L("update.downloading"),
            Updater.State.UpToDate => Localization.L("update.upToDate"),
            Updater.State.Available => Localization.L("update.available", updater.AvailableVersion ?? ""),
            Updater.State.Failed => updater.Failure ?? "",
            _ => "",
        };
    }

    private async Task Run(Func<Task> action)
    {
        UseWaitCursor = true;
        try
        {
            await action();
        }
        catch (HelperException error)
        {
            status.Text = error.Message;
            // The red colour stays until Build replaces the label with a new grey one.
            status.ForeColor = Color.Firebrick;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
