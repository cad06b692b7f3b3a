using Aircraft.CabinSound;
using App.Efb;
using App.Text;

namespace App;

internal static partial class Bootstrapper
{
    /// <summary>
    /// The start: the log and the error handlers, the settings, the hub, the crew and its loop, the
    /// update check, then the tray and voice control. When the hub cannot be made or started, the
    /// reason is logged and shown in the tray's status, and the parts that need it stay off.
    /// </summary>
    [STAThread]
    internal static void Main(string[] args)
    {
        // KnownNames holds the raw command-line arguments.
        var service = new SimService { KnownNames = args, LogLock = new object(), LogPath = AppHost.Folders.Log };
        // The log folder must exist before the first WriteLog.
        Directory.CreateDirectory(Path.GetDirectoryName(service.LogPath)!);
        // The handlers are attached before settings are read and the hub is made, so failures in
        // those steps reach the log.
        Application.ThreadException += service.OnThreadException;
        AppDomain.CurrentDomain.UnhandledException += service.OnUnhandledException;
        TaskScheduler.UnobservedTaskException += service.OnUnobservedTaskException;
        Application.EnableVisualStyles();
        LoadSettings();
        // When no settings file exists, defaults are used. Nothing is written to disk at this
        // point.
        service.Config = File.Exists(AppHost.Folders.Settings) ? Settings.Load(AppHost.Folders.Settings) : new Settings();
        service.Config.FillMissingVoices();
        service.WriteLog(StringTable.StartLogLine() + UpdateChecker.Shown);
        service.Peers = new PeerList();
        service.Cancellation = new CancellationTokenSource();
        string? hubProblem = null;
        try
        {
            service.Hub = new BridgeServer(AppHost.Folders.Efb, service.Config.Port) { Log = service.WriteLog, HubStatusJson = service.SerializeStatus, HubCommand = service.HandleCommand };
            service.Hub.Start();
        }
        catch (Exception ex)
        {
            // Whatever part of the hub was created is disposed. Hub is then set to null so every
            // later check treats the hub as absent.
            hubProblem = StringTable.HubUnavailable() + ex.Message;
            service.WriteLog(hubProblem);
            service.Hub?.Dispose();
            service.Hub = null!;
        }
        if (service.Hub != null)
        {
            // Started with a recording folder, the crew plays that recorded flight instead of the simulator.
            int replay = Array.IndexOf(args, StringTable.ReplayArgument()) + 1;
            IBridge bridge = replay > 0 && replay < args.Length ? new ReplayBridge(args[replay]) : new SimulatorBridge(service.Hub);
            service.Sim = new CrewController(service.Config, bridge, service.Hub, new RoutingClient(service.WriteLog), service.WriteLog)
            {
                SettingsPath = AppHost.Folders.Settings,
                RecordingsFolder = AppHost.Folders.Recordings,
                RecordKeys = File.Exists(Path.Combine(AppHost.Folders.Data, StringTable.GetText92())) ? LoadModEntries(AppHost.Folders).Select(SimQueries.GetKey).ToList() : [],
                Voice = service.Peers,
                Passengers = new WaveOutPlayer(AppHost.Folders.CabinSounds, service.WriteLog),
                UpdateProblem = service.SetFirstBinding,
                UpdateWaiting = service.SetSecondBinding,
                UpdateDryRun = UpdateChecker.IsTest,
            };
            // Voice settings are applied before the loop starts, so its first callouts use them.
            service.Sim.ApplyVoiceSettings();
            // The loop runs on the thread pool and is not awaited. A fault it leaves unobserved
            // reaches OnUnobservedTaskException.
            _ = Task.Run(service.RunSimAsync);
            _ = service.CheckForUpdatesAsync();
        }
        bool hub = service.Hub != null;
        // Without a hub, the tray shows the hub error as its status, reports no clients and gets
        // no queue.
        service.Bindings = new TrayAppContext(hub ? service.GetSimStatus : () => hubProblem!, hub ? service.HasSimClients : () => false, AppHost.Folders.Base,
            service.Config, AppHost.Folders.Settings, service.CancelRun, args.Contains(StringTable.pT()), true,
            hub ? service.GetQueue : null, hub ? service.EnqueueMessage : null)
        {
            ManagePanel = true,
            Log = service.WriteLog,
            VoicesLine = service.GetCalloutSummary,
        };
        VoiceController? voice = null;
        if (hub)
        {
            TrayAppContext tray = service.Bindings;
            tray.UpdateVersion = service.AppState;
            tray.UpdateNow = service.StartSim;
            tray.UpdatePolicy = service.GetUpdateWhenSimCloses;
            tray.UpdateOnClose = service.StopSim;
            tray.UpdateAskedFor = service.IsAutoRelaunch;
            tray.UpdateProgress = service.GetPhaseName;
            tray.IsStopped = service.IsSimStopped;
            tray.IsEnabled = service.IsSimEnabled;
            tray.SetEnabled = service.SetSimEnabled;
            tray.StopAll = service.ResumeSim;
            tray.StartAgain = service.PauseSim;
            service.Sim.StateChanged = tray.RequestRefresh;
            tray.Notify = service.Sim.EnqueueMessage;
            voice = new VoiceController(service.Config, service.Sim, service.WriteLog);
        }
        else
        {
            // Without the crew the choice is only kept, for the next start.
            service.Bindings.SetEnabled = enabled => { service.Config.Enabled = enabled; service.Config.Save(AppHost.Folders.Settings); };
        }
        // Blocks until the tray context exits. Teardown then runs in order: voice, the loop's
        // cancellation, the hub, and the last log line.
        Application.Run(service.Bindings);
        voice?.Dispose();
        service.Cancellation.Cancel();
        service.Hub?.Dispose();
        service.WriteLog(StringTable.StopLogLine());
    }
}
