using App.Text;

namespace App;

/// <summary>
/// The tray's main panel: the crew's status and notices, the actions it is handed (install the
/// package, enable or restart the crew, open the web page, the manuals, an offered update) and,
/// when the crew's state is handed in, a crew tab. Closing it hides it; only Quit closes it.
/// </summary>
public sealed class Theme : Form
{
    /// <summary>
    /// A single form that is hidden and shown again rather than closed. Its controls live as long
    /// as the form.
    /// </summary>
    private readonly Label status = new() { AutoSize = true };
    private readonly Label state = new() { AutoSize = true };
    private readonly Label voices = new() { AutoSize = true };
    private readonly Label notice = new() { AutoSize = true, ForeColor = Color.DarkBlue };
    private readonly Label progress = new() { AutoSize = true };
    private readonly Button install = new() { AutoSize = true, Text = StringTable.PanelInstall() };
    private readonly Button toggle = new() { AutoSize = true };
    private readonly Button update = new() { AutoSize = true, Visible = false };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Always created, but added to the tabs only when both crewState and toCrew are given.
    /// ShowCrewTab checks for that.
    /// </summary>
    private readonly TabPage crewTab = new(StringTable.GetText886());
    private readonly Func<string>? crewState;
    private readonly TextBox crewView = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private Action? quit;
    private Action? startUpdate;

    public bool Quitting { get; set; }

    public Theme(string version, Icon icon, Func<IReadOnlyList<(string Name, string RelPath)>> files, Action<string> openLink, string baseDir,
        Action openPort, Action installPackage, Action toggleCrew, Func<string>? crewState, Action<string>? toCrew)
    {
        this.crewState = crewState;
        Text = StringTable.GetText6() + StringTable.GetText18() + version;
        Icon = icon;
        ClientSize = new Size(520, 360);
        install.Click += (_, _) => installPackage();
        toggle.Click += (_, _) => toggleCrew();
        // Does nothing until OfferUpdate has supplied the action.
        update.Click += (_, _) => startUpdate?.Invoke();
        var web = new Button { AutoSize = true, Text = StringTable.GetText951() };
        web.Click += (_, _) => openPort();
        var folder = new Button { AutoSize = true, Text = StringTable.GetText952() };
        folder.Click += (_, _) => openLink(baseDir);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        buttons.Controls.AddRange([install, toggle, web, folder, update]);
        var manuals = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        // files is read once, here. A manual added later does not appear until a new panel is
        // built.
        foreach (var (name, path) in files())
        {
            var link = new LinkLabel { AutoSize = true, Text = name };
            link.LinkClicked += (_, _) => openLink(path);
            manuals.Controls.Add(link);
        }
        var lines = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        lines.Controls.AddRange([status, state, voices, notice, progress]);
        var statusTab = new TabPage(StringTable.PanelStatusTab());
        // Docking follows reverse collection order. The Fill panel goes first so it is laid out
        // last and takes the space the two Top panels leave. The buttons end up above the manuals.
        statusTab.Controls.AddRange([lines, manuals, buttons]);
        tabs.TabPages.Add(statusTab);
        if (crewState != null && toCrew != null)
        {
            var say = new TextBox { Dock = DockStyle.Bottom };
            say.KeyDown += (_, e) =>
            {
                // Enter on an empty box sends nothing. The text goes out untrimmed, and the box
                // clears only after toCrew returns.
                if (e.KeyCode == Keys.Enter && say.Text.Length > 0)
                {
                    toCrew(say.Text);
                    say.Clear();
                }
            };
            // As on the status tab, the Fill view is added first so the Bottom input box keeps its
            // own height.
            crewTab.Controls.AddRange([crewView, say]);
            tabs.TabPages.Add(crewTab);
        }
        Controls.Add(tabs);
    }

    public void SetQuitAction(Action action) => quit = action;

    /// <summary>
    /// Show alone leaves a minimized window minimized, hence the restore step.
    /// </summary>
    public void Reveal()
    {
        Show();
        EnsureRestored();
    }

    public void FocusWindow()
    {
        BringToFront();
        Activate();
    }

    public void ShowCrewTab()
    {
        Reveal();
        if (tabs.TabPages.Contains(crewTab))
        {
            tabs.SelectedTab = crewTab;
            // The crew text refreshes only here and in ShowStatus while this tab is selected. A
            // null result shows GetText33.
            crewView.Text = crewState?.Invoke() ?? StringTable.GetText33();
        }
    }

    public void ShowAtStartup() => Reveal();

    public void EnsureRestored()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
    }

    public void ShowNotice(string text) => notice.Text = text;

    /// <summary>
    /// A second offer replaces both the action and the button text.
    /// </summary>
    public void OfferUpdate(string version, Action start, bool show)
    {
        startUpdate = start;
        update.Text = StringTable.PanelUpdate() + version;
        update.Visible = true;
        if (show)
            Reveal();
    }

    public void ShowStatus(string statusLine, string stateLine, string voicesLine, bool installed, bool canInstall, bool stopped, bool enabled, string? extra)
    {
        status.Text = statusLine;
        state.Text = stateLine + (extra != null ? StringTable.GetText18() + extra : StringTable.GetText33());
        voices.Text = voicesLine;
        install.Text = installed ? StringTable.GetText925() : StringTable.PanelInstall();
        install.Enabled = canInstall;
        // Disabled takes priority over stopped when choosing the button text.
        toggle.Text = !enabled ? StringTable.GetText926() : stopped ? StringTable.GetText927() : StringTable.GetText890();
        if (tabs.SelectedTab == crewTab)
            crewView.Text = crewState?.Invoke() ?? StringTable.GetText33();
    }

    public void ShowUpdating(string text)
    {
        // Nothing in this class enables the button again.
        update.Enabled = false;
        progress.Text = text;
        Reveal();
    }

    public void ShowProgress(string text) => progress.Text = text;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user's close hides the panel; the tray keeps running until Quit.
        if (!Quitting && e.CloseReason == CloseReason.UserClosing)
        {
            // Only user closes are turned into a hide. Set Quitting before calling Close to really
            // close the form; closes for other reasons, such as Windows shutting down, pass
            // through.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Ctrl+Q does nothing until SetQuitAction has been called.
        if (e.Control && e.KeyCode == Keys.Q)
            quit?.Invoke();
        base.OnKeyDown(e);
    }
}

/// <summary>Release notes: one version's sections, or every version's, as a list.</summary>
public sealed class ItemListDialog : Form
{
    public ItemListDialog(IReadOnlyList<Advisories.UpdateInfo.ChangelogEntry> entries, Icon icon)
    {
        Text = StringTable.GetText6();
        Icon = icon;
        ClientSize = new Size(480, 420);
        var list = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        // A blank line separates one version's notes from the next.
        list.Text = string.Join(Environment.NewLine + Environment.NewLine, entries.Select(Describe));
        Controls.Add(list);
    }

    public ItemListDialog(Advisories.UpdateInfo.ChangelogEntry entry, Icon icon) : this([entry], icon)
    {
    }

    /// <summary>
    /// Prints the label, then for each group its heading when present, followed by that group's
    /// items as bullets.
    /// </summary>
    private static string Describe(Advisories.UpdateInfo.ChangelogEntry entry) =>
        entry.Label + Environment.NewLine + string.Join(Environment.NewLine, entry.Groups.SelectMany(group =>
            (group.Heading is { } heading ? [heading] : Array.Empty<string>()).Concat(group.Items.Select(item => StringTable.PanelBullet() + item))));
}
