/*
 * Runs the app's tray icon, its context menu and a panel window, all kept current by RefreshMenus,
 * which runs every two seconds, when the menu opens, and after most actions. The host supplies
 * behaviour through nullable delegate properties such as IsEnabled, StopAll and the update
 * callbacks, and the code falls back to settings or does nothing where one is unset. Each refresh
 * rewrites menu and panel text, polls a process by name, tracks how long it has been hung, and
 * checks the add-on install. Once the process has been seen and then absent for over ten seconds,
 * OnSimGone either quits or starts an update on close. RequestExit sets a volatile flag and posts
 * OnExitPosted to the captured synchronization context, and Quit closes every window, hides the
 * icon, calls onExit and ends the message loop.
 */
using System.Diagnostics;
using Advisories;
using App.Efb;
using App.Text;

namespace App;

/// <summary>
/// Tray controller. The right-click menu holds every control; the main panel mirrors the status.
/// </summary>
public sealed partial class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// Hidden from the start when running in background mode; disposed together with icon in
    /// Dispose.
    /// </summary>
    private readonly NotifyIcon trayIcon;
    private readonly Icon icon;
    private readonly ContextMenuStrip menu;
    private readonly Font boldFont;
    /// <summary>
    /// Holds at most one open details window; the FormClosed handler clears this field only while
    /// it still points at the closing window.
    /// </summary>
    private ItemListDialog? detailsWindow;
    private ItemListDialog? notesWindow;
    /// <summary>
    /// Rewritten on every refresh, so their text, Checked and Enabled states track current state
    /// rather than construction-time values.
    /// </summary>
    private readonly ToolStripMenuItem statusItem, stateItem, communityItem, installItem, uninstallItem, updateItem, simToggleItem, enableItem, stopItem;

    private Func<bool>? isStopped;
    private Func<bool>? isEnabled;
    private Action<bool>? setEnabled;
    private Action? stopAll;
    private Action? startAgain;
    private Action<System.TimeSpan>? simNotResponding;
    /// <summary>
    /// Set on the first poll that finds the process hung and cleared by any responsive poll;
    /// together with notRespondingReported it makes SimNotResponding fire at most once per hang.
    /// </summary>
    private DateTime? notRespondingSince;
    private bool notRespondingReported;
    private readonly bool launchedBySim;
    private readonly bool showPanel;
    /// <summary>
    /// Background mode hides the tray icon, suppresses balloons and makes OnSimGone quit
    /// immediately.
    /// </summary>
    private readonly bool background;
    // synchronization context for posting the exit request
    private readonly SynchronizationContext? syncContext;

    /// <summary>
    /// Volatile because RequestExit may write it off the UI thread; RefreshMenus reads it and
    /// quits.
    /// </summary>
    private volatile bool exitRequested;
    private bool simSeen;
    /// <summary>
    /// DateTime.MaxValue means "not gone"; UtcNow minus MaxValue is negative, so the ten-second
    /// gone test cannot pass until a real time is stamped here.
    /// </summary>
    private DateTime simGoneSince = DateTime.MaxValue;
    private readonly System.Windows.Forms.Timer refreshTimer;

    private readonly Func<string> statusLine;
    private readonly Func<bool> isActive;
    private readonly string folder;
    private readonly Action onExit;
    /// <summary>
    /// Once an update check finds an http page, the update menu item opens that page instead of
    /// checking again.
    /// </summary>
    private string? updatePageUrl;
    private readonly Settings settings;
    private readonly string settingsPath;
    private readonly Theme panel;

    // tray auto-update (injected; null = disabled)
    private Func<string>? voicesLine;
    private Func<string?>? updateVersion;
    private Action? updateNow;
    private Func<string>? updatePolicy;
    private Action? updateOnClose;
    /// <summary>
    /// Written by the updater; RefreshMenus shows it on the panel unless an update has started, in
    /// which case OnSimGone shows it in a message box and then quits.
    /// </summary>
    public volatile string? PendingStatus;
    private Func<bool>? updateAskedFor;
    /// <summary>
    /// Consuming a notice also resets updateStarted and updatePromptDone, so OnSimGone can decide
    /// again.
    /// </summary>
    public volatile string? PendingNotice;
    // "Updating… / Downloading n%" progress; null outside an active download
    private Func<string?>? updateProgress;
    private readonly System.Windows.Forms.Timer progressTimer;

    /// <summary>
    /// OnSimGone picks its update step once; after this is set, later passes use the Quit step.
    /// </summary>
    private bool updatePromptDone;
    /// <summary>
    /// Guards OnSimGone against re-entry while its MessageBox is up, because the modal loop keeps
    /// delivering refresh timer ticks.
    /// </summary>
    private bool dialogOpen;
    private bool updateStarted;
    private bool managePanel;
    private Action<string>? notify;
    private Action<string>? log;
    private bool simNoticeShown;
    private bool cabinAddonSeen;
    /// <summary>
    /// Set when an automatic reinstall throws; from then on CheckSimInstall returns at once for the
    /// rest of the run.
    /// </summary>
    private bool autoInstallFailed;
    /// <summary>
    /// Throttles CheckSimInstall to one run per ten seconds unless forced.
    /// </summary>
    private DateTime lastInstallCheck = DateTime.MinValue;
    private bool updateOffered;
    /// <summary>
    /// Debounce stamp for ToggleEnabled; clicks within 400 ms of the last accepted one are ignored.
    /// </summary>
    private DateTime lastToggle = DateTime.MinValue;

    /// <summary>
    /// CheckSimInstall does nothing while this is false.
    /// </summary>
    public bool ManagePanel { get => managePanel; set => managePanel = value; }

    /// <summary>
    /// The delegate properties below only read and write their backing fields; every use applies a
    /// null check, so any of them can be left unset or assigned after construction.
    /// </summary>
    public Func<bool>? IsStopped
    {
        get => isStopped;
        set => isStopped = value;
    }

    public Func<bool>? IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }

    public Action<bool>? SetEnabled
    {
        get => setEnabled;
        set => setEnabled = value;
    }

    public Action? StopAll
    {
        get => stopAll;
        set => stopAll = value;
    }

    public Action? StartAgain
    {
        get => startAgain;
        set => startAgain = value;
    }

    public Action<System.TimeSpan>? SimNotResponding
    {
        get => simNotResponding;
        set => simNotResponding = value;
    }

    /// <summary>Voices line shown in the main panel's status.</summary>
    public Func<string>? VoicesLine
    {
        get => voicesLine;
        set => voicesLine = value;
    }

    public Func<string?>? UpdateVersion
    {
        get => updateVersion;
        set => updateVersion = value;
    }

    public Action? UpdateNow
    {
        get => updateNow;
        set => updateNow = value;
    }

    public Func<string>? UpdatePolicy
    {
        get => updatePolicy;
        set => updatePolicy = value;
    }

    public Action? UpdateOnClose
    {
        get => updateOnClose;
        set => updateOnClose = value;
    }

    public Func<bool>? UpdateAskedFor
    {
        get => updateAskedFor;
        set => updateAskedFor = value;
    }

    public Func<string?>? UpdateProgress
    {
        get => updateProgress;
        set => updateProgress = value;
    }

    /// <summary>Receives a notice about the simulator's state that should be shown to the user.</summary>
    public Action<string>? Notify
    {
        get => notify;
        set => notify = value;
    }

    public Action<string>? Log
    {
        get => log;
        set => log = value;
    }

    /// <summary>
    /// Builds the menu, timers and panel, then starts refreshing. crewState and toCrew both go to
    /// the panel, and the crew menu entry appears only when both are given.
    /// </summary>
    public TrayAppContext(Func<string> statusLine, Func<bool> isActive, string folder, Settings settings, string settingsPath, Action onExit, bool launchedBySim = false, bool showPanel = true, Func<string>? crewState = null, Action<string>? toCrew = null, bool background = false)
    {
        boldFont = new Font(SystemFonts.MenuFont, FontStyle.Bold);
        statusItem = new ToolStripMenuItem { Enabled = false };
        stateItem = new ToolStripMenuItem { Enabled = false };
        communityItem = new ToolStripMenuItem { Enabled = false };
        installItem = new ToolStripMenuItem(StringTable.GetText889());
        uninstallItem = new ToolStripMenuItem(StringTable.GetText945());
        updateItem = new ToolStripMenuItem(StringTable.GetText946());
        simToggleItem = new ToolStripMenuItem(StringTable.GetText947()) { CheckOnClick = false };
        enableItem = new ToolStripMenuItem(StringTable.GetText890()) { CheckOnClick = false };
        stopItem = new ToolStripMenuItem(StringTable.GetText948()) { ForeColor = Color.Firebrick };
        refreshTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        progressTimer = new System.Windows.Forms.Timer { Interval = 300 };

        this.settings = settings;
        this.settingsPath = settingsPath;
        this.launchedBySim = launchedBySim;
        this.showPanel = showPanel;
        this.background = background;
        // A WindowsFormsSynchronizationContext is installed if none exists yet, so syncContext has
        // a target that runs posted work on this UI thread.
        if (SynchronizationContext.Current == null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
        syncContext = SynchronizationContext.Current;
        // Read once here; later changes to settings.UpdateUrl do not reach the update menu
        // handler.
        string updateFeedUrl = settings.UpdateUrl;
        this.statusLine = statusLine;
        this.isActive = isActive;
        this.folder = folder;
        this.onExit = onExit;

        menu = new ContextMenuStrip();
        stopItem.Font = boldFont;
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText52() + UpdateChecker.Shown) { Enabled = false, Font = boldFont });
        // Refreshing after Reveal fills the panel at once, because panel status is only pushed
        // while the panel is visible.
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText949(), null, (_, _) =>
        {
            panel!.Reveal();
            panel.FocusWindow();
            RefreshMenus();
        }));
        menu.Items.Add(statusItem);
        menu.Items.Add(stateItem);
        menu.Items.Add(enableItem);
        menu.Items.Add(stopItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(communityItem);
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText950(), null, (_, _) => PickCommunityFolder()));
        menu.Items.Add(installItem);
        menu.Items.Add(uninstallItem);
        menu.Items.Add(simToggleItem);
        menu.Items.Add(updateItem);
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText951(), null, (_, _) => OpenPortUrl()));
        if (crewState != null && toCrew != null)
        {
            menu.Items.Add(new ToolStripMenuItem(StringTable.GetText886(), null, (_, _) => panel!.ShowCrewTab()));
        }
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText952(), null, (_, _) => OpenShell(this.folder)));
        // CreateDirectory does nothing if the folder exists; it guarantees the shell has something
        // to open.
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText953(), null, (_, _) =>
        {
            string recordings = AppHost.Folders.Recordings;
            Directory.CreateDirectory(recordings);
            OpenShell(recordings);
        }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(StringTable.GetText954(), null, (_, _) => Quit()));

        // Refreshing on Opening keeps the menu text current instead of up to two seconds stale.
        menu.Opening += (_, _) => RefreshMenus();
        installItem.Click += (_, _) => Install();
        // The menu path always flips the enabled state; the panel path goes through
        // ToggleFromPanel and may restart instead.
        enableItem.Click += (_, _) => ToggleEnabled(true);
        stopItem.Click += (_, _) => StopOrStart();
        simToggleItem.Click += (_, _) =>
        {
            try
            {
                // Writes the inverse of the current setting; ReportResult shows only some
                // outcomes, and a thrown error becomes a balloon.
                ReportResult(PilotConfig.WriteConfig(!PilotConfig.Enabled));
            }
            catch (Exception ex)
            {
                ShowBalloon(StringTable.GetText525() + ex.Message + StringTable.GetText54());
            }
            RefreshMenus();
        };
        uninstallItem.Click += (_, _) =>
        {
            // Uninstall runs only after a Yes; a failure is shown as a balloon and the menu is
            // refreshed either way.
            if (MessageBox.Show(GetOwner(), StringTable.GetText1386(), StringTable.GetText6(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    ReportResult(EfbInstaller.Uninstall(false));
                }
                catch (Exception ex)
                {
                    ShowBalloon(StringTable.GetText1387() + ex.Message + StringTable.GetText958());
                }
                RefreshMenus();
            }
        };
        // Async handler. With a known page it opens that page; otherwise it awaits a check and
        // keeps the URL only when an update is available and the URL is http.
        updateItem.Click += async (_, _) =>
        {
            string? pageUrl = updatePageUrl;
            if (pageUrl != null)
            {
                OpenShell(pageUrl);
                return;
            }
            var result = await UpdateChecker.CheckForUpdateAsync(updateFeedUrl, null);
            updatePageUrl = result.Available && UpdateInfo.IsHttpUrl(result.Url!) ? result.Url : null;
            if (updatePageUrl != null)
            {
                updateItem.Text = StringTable.GetText1435();
            }
            ShowBalloon(result.Message);
        };

        // The panel gets its own LoadIcon instance; this one is disposed with the tray icon in
        // Dispose.
        icon = LoadIcon();
        trayIcon = new NotifyIcon { Icon = icon, Text = StringTable.GetText6(), ContextMenuStrip = menu, Visible = !background };
        panel = new Theme(UpdateChecker.Shown, LoadIcon(), () => AppHost.Folders.Manuals, OpenLink, AppHost.Folders.Base, OpenPortUrl, Install, ToggleFromPanel, crewState, toCrew);
        panel.SetQuitAction(Quit);
        trayIcon.DoubleClick += (_, _) =>
        {
            panel.Reveal();
            panel.FocusWindow();
            RefreshMenus();
        };
        if (showPanel && !background)
        {
            panel.ShowAtStartup();
        }
        // The start-with-simulator question waits 1.2 seconds. The timer stops and disposes itself
        // on its first tick, so it fires once.
        if (showPanel && !background)
        {
            var askTimer = new System.Windows.Forms.Timer { Interval = 1200 };
            askTimer.Tick += (_, _) =>
            {
                askTimer.Stop();
                askTimer.Dispose();
                AskStartWithSim();
            };
            askTimer.Start();
        }
        // Refreshes every two seconds, plus once now so the menu and tooltip are filled before the
        // first tick.
        refreshTimer.Tick += (_, _) => RefreshMenus();
        refreshTimer.Start();
        RefreshMenus();
    }

    /// <summary>
    /// Adds a submenu with one item per ProbeRunner.LabelPairs entry. The label is shown and the
    /// name goes to runner.Start.
    /// </summary>
    public void AddToolLinksMenu(ProbeRunner runner)
    {
        ContextMenuStrip? strip = trayIcon.ContextMenuStrip;
        if (strip == null)
        {
            return;
        }
        var toolsMenu = new ToolStripMenuItem(StringTable.GetText944());
        foreach ((string name, string label) in ProbeRunner.LabelPairs)
        {
            toolsMenu.DropDownItems.Add(new ToolStripMenuItem(label, null, (_, _) => runner.Start(name)));
        }
        // Inserts before the last two items, which are the separator and exit item added in the
        // constructor; Math.Max keeps the index at zero or above for a strip with fewer than two
        // items.
        strip.Items.Insert(Math.Max(0, strip.Items.Count - 2), toolsMenu);
    }

    /// <summary>
    /// Settles the other cabin add-on while the process is not running, then asks Efb.UpdateChecker
    /// whether to reinstall now or only tell the user.
    /// </summary>
    private void CheckSimInstall(bool simRunning, bool force = false)
    {
        if (!ManagePanel || autoInstallFailed)
        {
            return;
        }
        if (!force && DateTime.UtcNow - lastInstallCheck < TimeSpan.FromSeconds(10))
        {
            return;
        }
        lastInstallCheck = DateTime.UtcNow;
        // The other cabin add-on is settled once a run, while the simulator is closed.
        if (!simRunning)
        {
            // Set before asking, so a refresh under the open question does not ask again.
            bool seen = cabinAddonSeen;
            cabinAddonSeen = true;
            try
            {
                // The callback shows a Yes/No box and returns true on Yes; a non-null result means
                // something was settled, so settings are saved and the result shown.
                if (EfbInstaller.ResolveCabinAddon(settings, seen, (title, question) =>
                    MessageBox.Show(GetOwner(), question, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) is { } settled)
                {
                    settings.Save(settingsPath);
                    ShowBalloon(settled);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowBalloon(ex.Message);
            }
        }
        string? version = EfbInstaller.InstalledVersion;
        Efb.UpdateChecker.Step step = Efb.UpdateChecker.DecideUpdateStep(version, StringTable.GetText3(), simRunning, false);
        // UpdateNow reinstalls immediately; a thrown error sets autoInstallFailed and stops all
        // later automatic checks this run.
        if (step == Efb.UpdateChecker.Step.UpdateNow)
        {
            try
            {
                ReportResult(EfbInstaller.Reinstall());
            }
            catch (Exception ex)
            {
                autoInstallFailed = true;
                ShowBalloon(StringTable.GetText942() + ex.Message + StringTable.GetText943());
            }
        }
        else if (step == Efb.UpdateChecker.Step.TellAndWait && !simNoticeShown)
        {
            simNoticeShown = true;
            Notify?.Invoke(Efb.UpdateChecker.FormatMessage(UpdateInfo.FormatVersionSuffix(version ?? StringTable.GetText33()), UpdateChecker.Shown));
        }
    }

    /// <summary>
    /// Returns the panel as dialog owner only when it is visible and not disposed, calling
    /// EnsureRestored first; otherwise null, and dialogs open unowned.
    /// </summary>
    private IWin32Window? GetOwner()
    {
        if (!panel.Visible || panel.IsDisposed)
        {
            return null;
        }
        panel.EnsureRestored();
        return panel;
    }

    /// <summary>
    /// Asks once whether to start with the simulator. An error reading PilotConfig.Enabled counts
    /// as not configured.
    /// </summary>
    private void AskStartWithSim()
    {
        bool configured = false;
        try
        {
            configured = PilotConfig.Enabled;
        }
        catch
        {
        }
        // Asks only when all three are false: not asked before, not configured, and not launched
        // by the simulator.
        if (StartupMessages.AreAllFalse(settings.AskedStartWithSim, configured, launchedBySim))
        {
            panel.EnsureRestored();
            panel.FocusWindow();
            if (MessageBox.Show(panel, StringTable.GetText955(), StringTable.GetText6(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    ReportResult(PilotConfig.WriteConfig(true));
                }
                catch (Exception ex)
                {
                    ShowBalloon(StringTable.GetText525() + ex.Message + StringTable.GetText54());
                }
            }
            RefreshMenus();
        }
        // Marked as asked whatever the answer. If Save throws, the flag stays in memory only and
        // the next run asks again.
        if (!settings.AskedStartWithSim)
        {
            settings.AskedStartWithSim = true;
            try
            {
                settings.Save(settingsPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Installs or reinstalls the add-on through Reinstall. Without a community folder it explains,
    /// lets the user pick one, and stops if there is still none.
    /// </summary>
    private void Install()
    {
        if (EfbInstaller.Community == null)
        {
            MessageBox.Show(GetOwner(), StringTable.GetText956(), StringTable.GetText6(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            PickCommunityFolder();
            if (EfbInstaller.Community == null)
            {
                return;
            }
        }
        try
        {
            ReportResult(EfbInstaller.Reinstall());
        }
        catch (Exception ex)
        {
            ShowBalloon(StringTable.GetText957() + ex.Message + StringTable.GetText958());
        }
        RefreshMenus();
    }

    private void ToggleFromPanel()
    {
        ToggleEnabled(false);
    }

    /// <summary>
    /// Debounced: with clicks at 0, 300 and 500 ms, the 300 ms click is dropped and the 500 ms
    /// click is handled. A panel toggle while enabled but stopped restarts instead of disabling.
    /// </summary>
    private void ToggleEnabled(bool fromMenu)
    {
        if (DateTime.UtcNow - lastToggle < TimeSpan.FromMilliseconds(400))
        {
            return;
        }
        lastToggle = DateTime.UtcNow;
        bool enabled = IsEnabled?.Invoke() ?? settings.Enabled;
        if (!fromMenu && enabled && (IsStopped?.Invoke() ?? false))
        {
            StartAgain?.Invoke();
            RefreshMenus();
            return;
        }
        SetEnabled?.Invoke(!enabled);
        RefreshMenus();
    }

    /// <summary>
    /// Marshals RefreshMenus onto the panel's UI thread. Nothing happens before the panel handle
    /// exists, and a handle torn down between the check and the call throws, which is swallowed.
    /// </summary>
    public void RequestRefresh()
    {
        try
        {
            if (panel.IsHandleCreated && !panel.IsDisposed)
            {
                panel.BeginInvoke(new Action(RefreshMenus));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A stopped state restarts without asking. Otherwise StopAll runs only on OK, and Button2
    /// makes Cancel the default.
    /// </summary>
    private void StopOrStart()
    {
        if (IsStopped?.Invoke() ?? false)
        {
            StartAgain?.Invoke();
            RefreshMenus();
            return;
        }
        if (MessageBox.Show(GetOwner(), StringTable.GetText959(), StringTable.GetText6(), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
        {
            StopAll?.Invoke();
        }
        RefreshMenus();
    }

    /// <summary>
    /// Precedence: active first, then installed, then whether a community folder is known.
    /// </summary>
    private string DescribeState()
    {
        if (isActive())
        {
            return StringTable.GetText963();
        }
        if (EfbInstaller.Installed)
        {
            return StringTable.GetText962();
        }
        return EfbInstaller.Community != null ? StringTable.GetText960() : StringTable.GetText961();
    }

    /// <summary>
    /// Runs on the UI thread from the timer, menu opening, user actions or RequestRefresh. Work
    /// order: exit check, notices, update offer, menu and panel text, process polling and hang
    /// tracking, install checks, gone detection, tooltip.
    /// </summary>
    public void RefreshMenus()
    {
        // A requested exit is carried out here too, so it happens even if the posted callback has
        // not run yet.
        if (exitRequested)
        {
            Quit();
            return;
        }
        string status = statusLine();
        statusItem.Text = status;
        string? notice = PendingNotice;
        if (notice != null)
        {
            PendingNotice = null;
            updateStarted = false;
            updatePromptDone = false;
            panel.ShowNotice(notice);
        }
        // While an update has started, PendingStatus is left for OnSimGone to show before
        // quitting.
        if (!updateStarted)
        {
            string? pending = PendingStatus;
            if (pending != null)
            {
                PendingStatus = null;
                panel.ShowNotice(pending);
            }
        }
        // The first refresh subscribes and starts the 300 ms progress poll; while it runs this
        // block is skipped.
        if (!progressTimer.Enabled)
        {
            progressTimer.Tick += OnProgressTick;
            progressTimer.Start();
        }
        // The update offer is made once, as soon as UpdateVersion returns a version.
        if (!updateOffered)
        {
            string? version = UpdateVersion?.Invoke();
            if (version != null)
            {
                updateOffered = true;
                panel.OfferUpdate(version, StartUpdate, showPanel);
            }
        }
        stateItem.Text = DescribeState().Replace(StringTable.GetText964(), StringTable.GetText965());
        bool installed = EfbInstaller.Installed;
        string? community = EfbInstaller.Community;
        communityItem.Text = (community != null ? StringTable.GetText967() + community : StringTable.GetText966()).Replace(StringTable.GetText964(), StringTable.GetText965());
        installItem.Text = installed ? StringTable.GetText925() : StringTable.GetText889();
        installItem.Enabled = true;
        string? remembered = EfbInstaller.CommunityLocator.Remembered;
        // The in-memory value is assigned before Save, so a failed save is not retried until the
        // remembered path changes again.
        if (remembered != null && remembered.Length > 0 && remembered != settings.LastCommunityFound)
        {
            settings.LastCommunityFound = remembered;
            try
            {
                settings.Save(settingsPath);
            }
            catch
            {
            }
        }
        uninstallItem.Enabled = installed;
        bool enabled = IsEnabled?.Invoke() ?? settings.Enabled;
        // Without host delegates, settings.Enabled decides both states: enabled means not stopped.
        bool stopped = IsStopped?.Invoke() ?? !settings.Enabled;
        enableItem.Checked = enabled;
        enableItem.Text = enabled ? StringTable.GetText890() : StringTable.GetText926();
        stopItem.Visible = enabled;
        stopItem.Text = stopped ? StringTable.GetText927() : StringTable.GetText948();
        stopItem.ForeColor = stopped ? SystemColors.MenuText : Color.Firebrick;
        if (panel.Visible)
        {
            panel.ShowStatus(status, DescribeState().Replace(StringTable.GetText968(), StringTable.GetText969()), VoicesLine?.Invoke() ?? StringTable.GetText33(), installed, true, stopped, enabled, null);
        }
        simToggleItem.Checked = PilotConfig.Enabled;
        // The toggle can only be used when a config path is known.
        simToggleItem.Enabled = PilotConfig.ExeXmlPath != null;

        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName(StringTable.GetText13());
        }
        catch (Exception)
        {
            // A failed process lookup ends this refresh early, skipping hang tracking, gone
            // detection and the tooltip update.
            return;
        }
        bool simRunning = processes.Length != 0;
        bool hung = false;
        try
        {
            // Only the first matching process is checked for responsiveness.
            hung = simRunning && !processes[0].Responding;
        }
        catch (Exception)
        {
        }
        // With a two-second poll, a hang first seen at t=0 is reported once at the first poll past
        // 30 s, about t=32, with that elapsed time; any responsive poll resets both fields.
        if (hung)
        {
            notRespondingSince ??= DateTime.UtcNow;
            if (!notRespondingReported && DateTime.UtcNow - notRespondingSince.Value > TimeSpan.FromSeconds(30))
            {
                notRespondingReported = true;
                SimNotResponding?.Invoke(DateTime.UtcNow - notRespondingSince.Value);
            }
        }
        else
        {
            notRespondingSince = null;
            notRespondingReported = false;
        }
        foreach (Process process in processes)
        {
            process.Dispose();
        }
        // Install checks run while the process runs or before it was ever seen; after it closes,
        // OnSimGone forces one instead.
        if (simRunning || !simSeen)
        {
            CheckSimInstall(simRunning, false);
        }
        if (!simRunning && !simSeen)
        {
            SyncPilotConfig(false, false);
        }
        // The gone stamp is set on the first poll without the process after it was seen, and
        // cleared when it reappears. Example: stamped at t=0, OnSimGone is first called at the
        // t=12 poll and again on each later poll until Quit.
        if (simRunning)
        {
            simSeen = true;
            simGoneSince = DateTime.MaxValue;
        }
        else if (simSeen && simGoneSince == DateTime.MaxValue)
        {
            simGoneSince = DateTime.UtcNow;
        }
        if (simSeen && DateTime.UtcNow - simGoneSince > TimeSpan.FromSeconds(10))
        {
            OnSimGone();
        }
        string tip = StringTable.GetText970() + status;
        // Caps the tooltip at 63 characters.
        trayIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    /// <summary>
    /// If the chosen folder itself holds the required files, the string-table subfolder name is
    /// appended. The result counts as right only when its last segment is that name and its parent
    /// holds the required files; otherwise the user must confirm.
    /// </summary>
    private void PickCommunityFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = StringTable.GetText971(),
            SelectedPath = EfbInstaller.Community ?? StringTable.GetText33()
        };
        IWin32Window? owner = GetOwner();
        if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != DialogResult.OK)
        {
            return;
        }
        string chosen = dialog.SelectedPath;
        if (InstallLocator.HasRequiredFiles(chosen, Directory.Exists))
        {
            chosen = Path.Combine(chosen, StringTable.GetText972());
        }
        // Trimming the trailing separator keeps GetFileName from returning an empty name.
        string trimmed = chosen.TrimEnd(Path.DirectorySeparatorChar);
        string? parent = Path.GetDirectoryName(trimmed);
        bool looksRight = Path.GetFileName(trimmed).Equals(StringTable.GetText972(), StringComparison.OrdinalIgnoreCase)
            && parent != null
            && InstallLocator.HasRequiredFiles(parent, Directory.Exists);
        if (!looksRight && MessageBox.Show(GetOwner(), chosen + Environment.NewLine + Environment.NewLine + StringTable.GetText973(), StringTable.GetText6(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        // A failed save shows a balloon but the choice still applies in memory through PilotChoice
        // and RefreshCommunity.
        settings.CommunityFolder = chosen;
        try
        {
            settings.Save(settingsPath);
        }
        catch (Exception ex)
        {
            ShowBalloon(StringTable.GetText974() + ex.Message + StringTable.GetText54());
        }
        EfbInstaller.PilotChoice = chosen;
        EfbInstaller.RefreshCommunity();
        RefreshMenus();
    }

    /// <summary>
    /// Four-second balloon; nothing is shown in background mode.
    /// </summary>
    private void ShowBalloon(string message)
    {
        if (!background)
        {
            trayIcon.ShowBalloonTip(4000, StringTable.GetText6(), message, ToolTipIcon.None);
        }
    }

    /// <summary>
    /// Only results that start with one string-table text or contain another are shown; all others
    /// are dropped silently.
    /// </summary>
    private void ReportResult(string result)
    {
        if (result.StartsWith(StringTable.GetText975(), StringComparison.OrdinalIgnoreCase) || result.Contains(StringTable.GetText976(), StringComparison.OrdinalIgnoreCase))
        {
            ShowBalloon(result);
        }
    }

    /// <summary>
    /// Shell execution opens folders, files and URLs with their default handler; any failure is
    /// ignored.
    /// </summary>
    private static void OpenShell(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OpenPortUrl()
    {
        OpenShell($"{StringTable.GetText83()}{settings.Port}{StringTable.GetText84()}");
    }

    /// <summary>
    /// Called on each refresh once the process has been gone over ten seconds, until something
    /// quits. If an update has started, it waits for PendingStatus, shows it and quits. Otherwise
    /// it fixes the step once, then quits, asks, or starts the update on close.
    /// </summary>
    private void OnSimGone()
    {
        if (background)
        {
            CheckSimInstall(false, true);
            Quit();
            return;
        }
        if (dialogOpen)
        {
            return;
        }
        // Before the first decision, a forced install check and SyncPilotConfig run on each pass.
        if (!updatePromptDone && !updateStarted)
        {
            CheckSimInstall(false, true);
        }
        if (!updatePromptDone && !updateStarted)
        {
            SyncPilotConfig(false, true);
        }
        if (updateStarted)
        {
            string? pending = PendingStatus;
            if (pending != null)
            {
                updateStarted = false;
                PendingStatus = null;
                dialogOpen = true;
                MessageBox.Show(GetOwner(), pending, StringTable.GetText6(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                dialogOpen = false;
                Quit();
            }
            return;
        }
        Advisories.UpdatePolicy.Step step = updatePromptDone
            ? Advisories.UpdatePolicy.Step.Quit
            : Advisories.UpdatePolicy.ChooseStep(UpdatePolicy?.Invoke(), UpdateVersion?.Invoke(), UpdateAskedFor?.Invoke() ?? false);
        updatePromptDone = true;
        // While a download reports progress and has no final status yet, the rest waits for the
        // next refresh.
        if (UpdateProgress?.Invoke() != null && PendingStatus == null)
        {
            return;
        }
        string? version = step != Advisories.UpdatePolicy.Step.Quit ? UpdateVersion?.Invoke() : null;
        if (version == null)
        {
            Quit();
            return;
        }
        // Only the Ask step shows a question; any answer other than Yes quits.
        if (step == Advisories.UpdatePolicy.Step.Ask)
        {
            dialogOpen = true;
            panel.FocusWindow();
            DialogResult answer = MessageBox.Show(panel, Advisories.UpdatePolicy.FormatStatusHint(version), StringTable.GetText6(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            dialogOpen = false;
            if (answer != DialogResult.Yes)
            {
                Quit();
                return;
            }
        }
        updateStarted = true;
        panel.ShowUpdating(Advisories.UpdatePolicy.FormatStatusDetail(version));
        UpdateOnClose?.Invoke();
    }

    /// <summary>
    /// A local file whose name ends with the string-table suffix and parses into at least one
    /// changelog section opens in the notes window; otherwise, or on a parse error, the shell opens
    /// the target.
    /// </summary>
    private void OpenLink(string target)
    {
        if (target.EndsWith(StringTable.GetText977(), StringComparison.OrdinalIgnoreCase) && File.Exists(target))
        {
            try
            {
                IReadOnlyList<UpdateInfo.ChangelogEntry> sections = UpdateInfo.ParseChangelog(File.ReadAllText(target));
                if (sections.Count > 0)
                {
                    ShowUpdateNotes(sections);
                    return;
                }
            }
            catch
            {
            }
        }
        OpenShell(target);
    }

    /// <summary>
    /// Keeps a single notes window: an existing one is brought forward; a new one clears the field
    /// on close only if still current, then disposes itself.
    /// </summary>
    private void ShowUpdateNotes(IReadOnlyList<UpdateInfo.ChangelogEntry> sections)
    {
        if (notesWindow != null && !notesWindow.IsDisposed)
        {
            notesWindow.BringToFront();
            notesWindow.Activate();
            return;
        }
        var window = new ItemListDialog(sections, LoadIcon());
        window.FormClosed += (_, _) =>
        {
            if (notesWindow == window)
            {
                notesWindow = null;
            }
            window.Dispose();
        };
        notesWindow = window;
        window.Show();
        window.BringToFront();
        window.Activate();
    }

    /// <summary>
    /// Same single-window handling as ShowUpdateNotes, for one changelog section.
    /// </summary>
    public void ShowUpdateDetails(UpdateInfo.ChangelogEntry section)
    {
        if (detailsWindow != null && !detailsWindow.IsDisposed)
        {
            detailsWindow.BringToFront();
            detailsWindow.Activate();
            return;
        }
        var window = new ItemListDialog(section, LoadIcon());
        window.FormClosed += (_, _) =>
        {
            if (detailsWindow == window)
            {
                detailsWindow = null;
            }
            window.Dispose();
        };
        detailsWindow = window;
        window.Show();
        window.BringToFront();
        window.Activate();
    }

    /// <summary>
    /// The flag makes the next refresh quit as well, in case the posted callback is delayed or
    /// syncContext is null.
    /// </summary>
    public void RequestExit()
    {
        exitRequested = true;
        syncContext?.Post(OnExitPosted, null);
    }

    /// <summary>
    /// Timers stop first so no refresh runs during teardown. Fields are cleared before Close, so
    /// each FormClosed handler only disposes its window. Quitting is set before the panel closes,
    /// and OnExitPosted checks it to skip a second Quit.
    /// </summary>
    private void Quit()
    {
        refreshTimer.Stop();
        progressTimer.Stop();
        ItemListDialog? details = detailsWindow;
        if (details != null && !details.IsDisposed)
        {
            detailsWindow = null;
            details.Close();
        }
        ItemListDialog? notes = notesWindow;
        if (notes != null && !notes.IsDisposed)
        {
            notesWindow = null;
            notes.Close();
        }
        panel.Quitting = true;
        panel.Close();
        trayIcon.Visible = false;
        onExit();
        ExitThread();
    }

    /// <summary>
    /// Loads the embedded icon at small icon size. Otherwise it uses the executable's icon, and
    /// failing that a clone of the system application icon, so callers can dispose whatever is
    /// returned.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            using Stream? stream = typeof(TrayAppContext).Assembly.GetManifestResourceStream(StringTable.GetText7());
            if (stream != null)
            {
                return new Icon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch
        {
        }
        return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? (Icon)SystemIcons.Application.Clone();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            refreshTimer.Stop();
            progressTimer.Stop();
            trayIcon.Visible = false;
            refreshTimer.Dispose();
            progressTimer.Dispose();
            trayIcon.Dispose();
            icon.Dispose();
            menu.Dispose();
            boldFont.Dispose();
            detailsWindow?.Dispose();
            detailsWindow = null;
            notesWindow?.Dispose();
            notesWindow = null;
            panel.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A null result means no active download, and the panel keeps its last progress text.
    /// </summary>
    private void OnProgressTick(object? sender, EventArgs e)
    {
        string? progress = UpdateProgress?.Invoke();
        if (progress != null)
        {
            panel.ShowProgress(progress);
        }
    }

    private void StartUpdate()
    {
        UpdateNow?.Invoke();
    }

    /// <summary>
    /// Does nothing if Quit has already set panel.Quitting.
    /// </summary>
    private void OnExitPosted(object? state)
    {
        if (!panel.Quitting)
        {
            Quit();
        }
    }
}
