using System.Text.Json;
using App.Text;
using Advisories;
using App.Efb;
using ZalmeVex.Core;

namespace App;

internal static partial class Bootstrapper
{
	private static List<PlanItem> LoadModEntries(FolderLayout source)
	{
		List<PlanItem> list = SimDataParser.ParsePlanItems(File.ReadAllText(Path.Combine(source.Data, StringTable.GetText92())));
		if (UpdateChecker.IsTest)
		{
			// Seeded from the file's keys so generated test entries never duplicate a listed mod
			// or each other; a label that is already present is skipped.
			HashSet<string> existing = list.Select((PlanItem c) => c.Key).ToHashSet();
			foreach (string item in ProbeRunner.GenerateLabels())
			{
				if (existing.Add(StringTable.GetText93() + item))
				{
					list.Add(new PlanItem(StringTable.GetText93() + item, StringTable.GetText93() + item, StringTable.GetText94()));
				}
			}
		}
		return list;
	}

	internal static void LoadSettings()
	{
		if (!File.Exists(AppHost.Folders.Settings))
		{
			return;
		}
		// Any failure to read or parse settings leaves the previous values in place, so a corrupt
		// settings file never stops startup.
		try
		{
			Settings settings = Settings.Load(AppHost.Folders.Settings);
			// Blank or whitespace-only values are stored as null so later code only has to test
			// for null.
			EfbInstaller.PilotChoice = string.IsNullOrWhiteSpace(settings.CommunityFolder) ? null : settings.CommunityFolder;
			EfbInstaller.CommunityLocator.Remembered = string.IsNullOrWhiteSpace(settings.LastCommunityFound) ? null : settings.LastCommunityFound;
		}
		catch
		{
		}
	}

	/// <summary>
	/// A throwing getter still produces one line, carrying the exception type and message, so a
	/// single failing probe never aborts the whole report.
	/// </summary>
	private static void AddProbeLine(string label, Func<string?> getValue, ref List<string> lines)
	{
		try
		{
			lines.Add(label + StringTable.GetText18() + (getValue() ?? StringTable.GetText95()));
		}
		catch (Exception ex)
		{
			lines.Add($"{label}{StringTable.GetText96()}{ex.GetType().Name}{StringTable.GetText18()}{ex.Message}");
		}
	}

	/// <summary>
	/// Returns null both when the file is missing and when reading it throws, so callers cannot
	/// tell the two cases apart.
	/// </summary>
	internal static string? ReadFileOrNull(string path)
	{
		try
		{
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
		catch
		{
			return null;
		}
	}

	private static class SimQueries
	{
		internal static string BuildCommunityList()
		{
			return string.Join(StringTable.GetText1030(), InstallLocator.FindInstalls(ReadFileOrNull, Directory.Exists).Select(FormatCommunity));
		}

		internal static string FormatCommunity(SimInstallation listing)
		{
			return $"{listing.Edition}{StringTable.GetText413()}{listing.Community}";
		}

		internal static string? GetCommunityName()
		{
			return EfbInstaller.Community;
		}

		internal static string? GetExeXmlPath()
		{
			return PilotConfig.ExeXmlPath;
		}

		internal static string DescribeSource()
		{
			return $"{EfbInstaller.Source}{StringTable.GetText1031()}{Directory.Exists(EfbInstaller.Source)}";
		}

		internal static string GetInstalled()
		{
			return EfbInstaller.Installed.ToString();
		}

		internal static IReadOnlyList<string> GetPhaseOptions()
		{
			return ChecklistText.BuildChecklist(FlightPhase.Unknown, true, null);
		}

		internal static string GetKey(PlanItem entry)
		{
			return entry.Key;
		}
	}

	private sealed class SimService
	{
		public object LogLock;

		public string LogPath;

		public CrewController Sim;

		public CancellationTokenSource Cancellation;

		public Settings Config;

		public string[] KnownNames;

		public BridgeServer Hub;

		public PeerList Peers;

		public TrayAppContext Bindings;

		internal void WriteLog(string message)
		{
			// The timestamp is taken before the lock, so lines can land slightly out of time order
			// when several threads log at once.
			string text = DateTime.UtcNow.ToString(StringTable.GetText16()) + StringTable.GetText1032() + message;
			// The lock serialises appends from the UI thread, background tasks and exception
			// handlers; a failed write is dropped rather than thrown into a crash handler.
			lock (LogLock)
			{
				try
				{
					File.AppendAllText(LogPath, text + Environment.NewLine);
				}
				catch (Exception)
				{
				}
			}
		}

		internal Task RunSimAsync()
		{
			return Sim.RunLoop(Cancellation.Token);
		}

		/// <summary>
		/// Update checks are best effort: network or parse failures are swallowed, and the result
		/// reaches the controller only when an update is available.
		/// </summary>
		internal async Task CheckForUpdatesAsync()
		{
			try
			{
				UpdateChecker.UpdateResult result = await UpdateChecker.CheckForUpdateAsync(Config.UpdateUrl, KnownNames.Contains(StringTable.GetText89()) ? StringTable.GetText1414() : null);
				if (result.Available)
				{
					Sim.HandleUpdateInfo(result);
				}
			}
			catch
			{
			}
		}

		internal void OnThreadException(object? sender, ThreadExceptionEventArgs e)
		{
			try
			{
				WriteLog(StringTable.GetText1033() + e.Exception.GetType().Name + StringTable.GetText18() + e.Exception.Message);
			}
			catch
			{
			}
		}

		internal void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				WriteLog($"{StringTable.GetText1034()}{e.ExceptionObject}");
			}
			catch
			{
			}
		}

		internal void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
		{
			try
			{
				WriteLog(StringTable.GetText1035() + e.Exception.GetBaseException().GetType().Name + StringTable.GetText18() + e.Exception.GetBaseException().Message);
			}
			catch
			{
			}
			// Marking the exception observed keeps it from escalating after it has been logged,
			// even if logging itself failed.
			e.SetObserved();
		}

		internal string GetSimStatus()
		{
			return Sim.Status;
		}

		internal bool HasSimClients()
		{
			return Hub.SimClients > 0;
		}

		internal void CancelRun()
		{
			Cancellation.Cancel();
		}

		internal string GetQueue()
		{
			return Hub.LandingPage;
		}

		internal void EnqueueMessage(string message)
		{
			Hub.Inbox.Enqueue((StringTable.GetText275(), message));
		}

		internal string GetCalloutSummary()
		{
			// With no peers the fixed text wins over the callout wording; otherwise the count is
			// prefixed to one of two suffixes chosen by the voice setting.
			int count = Peers.VoicePacks().Count;
			if (count == 0)
			{
				return StringTable.GetText1038();
			}
			if (Config.VoiceCallouts)
			{
				return $"{count}{StringTable.GetText1036()}";
			}
			return $"{count}{StringTable.GetText1037()}";
		}

		internal string AppState()
		{
			return Sim.UpdateVersion;
		}

		internal void StartSim()
		{
			Sim.EnqueueCommand(StringTable.GetText659(), null);
		}

		internal string GetUpdateWhenSimCloses()
		{
			return Sim.UpdateWhenSimCloses;
		}

		internal void StopSim()
		{
			Sim.EnqueueCommand(StringTable.GetText654(), null);
		}

		internal void SetFirstBinding(string value)
		{
			Bindings.PendingStatus = value;
		}

		internal bool IsAutoRelaunch()
		{
			return Sim.UpdateRestartPending;
		}

		internal void SetSecondBinding(string value)
		{
			Bindings.PendingNotice = value;
		}

		internal async Task RefreshAfterDelayAsync()
		{
			// Waits 10 seconds before logging and invoking the update callback; UpdateNow may be
			// unset, in which case only the log line is written.
			await Task.Delay(10000);
			WriteLog(StringTable.GetText1413());
			Bindings.UpdateNow?.Invoke();
		}

		internal string GetPhaseName()
		{
			return Sim.UpdateProgress;
		}

		internal bool IsSimStopped()
		{
			return Sim.Stopped;
		}

		internal bool IsSimEnabled()
		{
			return Sim.Enabled;
		}

		internal void SetSimEnabled(bool enabled)
		{
			Sim.EnqueueCommand(enabled ? StringTable.GetText253() : StringTable.GetText254(), null);
		}

		internal void ResumeSim()
		{
			Sim.EnqueueCommand(StringTable.GetText251(), null);
		}

		internal void PauseSim()
		{
			Sim.EnqueueCommand(StringTable.GetText252(), null);
		}

		internal string SerializeStatus()
		{
			// The tablet port is reported as 0 while the LAN listener is off, so clients can treat
			// 0 as "no tablet endpoint".
			return JsonSerializer.Serialize(new StatusPayload<string, string, int, bool, bool, bool, int, string>(StringTable.GetText1039(), StringTable.GetText3(), Config.Port, Sim.Enabled, Sim.Stopped, Hub.SimClients > 0, Hub.LanOn ? Hub.TabletPort : 0, Sim.Status));
		}

		/// <summary>
		/// Returns true only for recognised commands so the caller can pass anything else on or
		/// reject it.
		/// </summary>
		internal bool HandleCommand(string command)
		{
			if (command == StringTable.GetText1040())
			{
				// When stopped, the command that PauseSim also sends is queued before the enable
				// command, so a start from a stopped state queues two commands in that order.
				if (Sim.Stopped)
				{
					Sim.EnqueueCommand(StringTable.GetText252(), null);
				}
				Sim.EnqueueCommand(StringTable.GetText253(), null);
				return true;
			}
			if (command == StringTable.GetText1041())
			{
				Sim.EnqueueCommand(StringTable.GetText254(), null);
				return true;
			}
			if (command == StringTable.GetText251())
			{
				Sim.EnqueueCommand(StringTable.GetText251(), null);
				return true;
			}
			if (command == StringTable.GetText252())
			{
				Sim.EnqueueCommand(StringTable.GetText252(), null);
				return true;
			}
			if (command == StringTable.GetText1042())
			{
				WriteLog(StringTable.GetText1043());
				Bindings.RequestExit();
				return true;
			}
			return false;
		}
	}

	private sealed class FileProbe
	{
		public string FilePath;

		public string DirectoryPath;

		internal string DescribeFile()
		{
			return $"{FilePath}{StringTable.GetText1031()}{File.Exists(FilePath)}";
		}

		internal string? ReadFileText()
		{
			string? text = ReadFileOrNull(FilePath);
			if (text == null)
			{
				return null;
			}
			return InstallLocator.ParseConfigValue(text);
		}

		internal string DescribeDirectory()
		{
			return $"{DirectoryPath}{StringTable.GetText1044()}{InstallLocator.HasRequiredFiles(DirectoryPath, Directory.Exists)}";
		}
	}

	private sealed class MessageCollector
	{
		public string? Error;

		public List<string> Messages;

		public ManualResetEventSlim Signal;

		/// <summary>
		/// Keeps the first error only; later errors never overwrite it.
		/// </summary>
		internal void SetErrorOnce(string message)
		{
			if (Error == null)
			{
				Error = message;
			}
		}

		internal void AddMessage(string? message)
		{
			Messages.Add(StringTable.GetText1045() + (message ?? StringTable.GetText1046()));
			Signal.Set();
		}

		/// <summary>
		/// Supplies a default error only when none was recorded, then wakes any waiter, so a
		/// finished run is never left without an error string.
		/// </summary>
		internal void MarkDone()
		{
			if (Error == null)
			{
				Error = StringTable.GetText1047();
			}
			Signal.Set();
		}
	}

	private sealed class RunWatcher
	{
		public ProbeRunner Store;

		internal bool IsRunning()
		{
			return Store.Running;
		}
	}
}
