using System.Threading;
using System.Windows.Forms;
using App.Text;

namespace App;

/// <summary>
/// Wires the voice-command system together: one microphone and the hotkey
/// bindings feed commands to the crew controller.
/// </summary>
public sealed class VoiceController : IDisposable
{
	private readonly Settings settings;
	private readonly CrewController crew;
	private readonly Action<string> log;
	private readonly SynchronizationContext ui;
	private readonly object gate = new object();
	private readonly HotkeyMonitor hotkeys;
	private SpeechRecognizer? recognizer;

	public VoiceController(Settings settings, CrewController model, Action<string> log)
	{
		this.settings = settings;
		crew = model;
		this.log = log;
		// With no current context, for example when built off the UI thread, the default context is
		// used so posted work still runs, on the thread pool, serialized by the gate.
		ui = SynchronizationContext.Current ?? new SynchronizationContext();

		// Bindings are read through a delegate so later settings changes apply without rebuilding
		// the monitor.
		hotkeys = new HotkeyMonitor(() => this.settings.Bindings, OnHotkey, OnListeningChanged);
		crew.CaptureBinding = WaitForBinding;
		crew.VoiceCommandsChanged = OnVoiceCommandsChanged;

		lock (gate) ConfigureRecognizer(this.settings.VoiceCommands && this.settings.Enabled);
	}

	/// <summary>(Re)creates the microphone engine — or tears it down when the toggle is off.</summary>
	private void ConfigureRecognizer(bool enabled)
	{
		recognizer?.Dispose();
		recognizer = null;
		// ReplyPending stays false unless a new recognizer is fully set up below.
		crew.ReplyPending = false;
		if (!enabled)
		{
			return;
		}
		// A non-null result is the reason the engine cannot run; it is logged and reported, and no
		// recognizer is created.
		string? env = SpeechRecognizer.CheckAvailability();
		if (env != null)
		{
			log(StringTable.Ii() + env);
			crew.EnqueueMessage(StringTable.IJ());
			return;
		}
		try
		{
			recognizer = new SpeechRecognizer(settings.Microphone, GetVoiceOrders);
			recognizer.AddCompletedHandler(OnOrder);
			recognizer.Log = log;
			recognizer.StatusCallback = crew.EnqueueMessage;
			recognizer.AddCompletedHandler(OnRecognitionCompleted);
			// Set only after every handler is attached, so a failed constructor leaves it false.
			crew.ReplyPending = true;
			log(StringTable.Ij());
		}
		catch (Exception e)
		{
			log(StringTable.IK() + e.Message + StringTable.GetText54());
			crew.EnqueueMessage(StringTable.Ik());
		}
	}

	private void ApplyListening(bool enabled)
	{
		// While the crew is stopped, listening can still be switched off, but nothing is queued
		// and it is never switched on.
		if (crew.Stopped)
		{
			if (!enabled)
			{
				try
				{
					recognizer?.SetListening(false);
				}
				catch (Exception)
				{
					// ignore
				}
			}
			return;
		}
		// Without a recognizer, turning listening on only queues a notice to the crew.
		if (recognizer == null)
		{
			if (enabled)
			{
				crew.EnqueueCommand(StringTable.GetText260(), StringTable.GetText46());
			}
			return;
		}
		if (enabled)
		{
			crew.EnqueueCommand(StringTable.GetText260(), StringTable.IL());
		}
		else
		{
			crew.EnqueueCommand(StringTable.GetText260(), StringTable.GetText280());
		}
		try
		{
			recognizer.SetListening(enabled);
		}
		catch (Exception e)
		{
			log(StringTable.Il() + e.Message);
		}
	}

	public void Dispose()
	{
		hotkeys.Dispose();
		recognizer?.Dispose();
	}

	// ── bridges ─────────────────────────────────────────────────────────────

	private void OnHotkey(string? key) => crew.EnqueueCommand(key, null);

	private void OnListeningChanged(bool listening)
	{
		// Hotkey callbacks are posted to the UI context and run under the gate so the recognizer
		// field is only read and replaced there, alongside ConfigureRecognizer.
		ui.Post(_ => { lock (gate) ApplyListening(listening); }, null);
	}

	private Task<string?> WaitForBinding(TimeSpan waitFor) => hotkeys.WaitForChangeAsync(waitFor);

	private void OnVoiceCommandsChanged(bool enabled)
	{
		// Posted for the same reason, so rebuilding the recognizer cannot race ApplyListening.
		ui.Post(_ => { lock (gate) ConfigureRecognizer(enabled); }, null);
	}

	/// <summary>Order phrases the recognizer listens for.</summary>
	private IReadOnlyList<string> GetVoiceOrders() => crew.VoiceOrders;

	private void OnOrder(string? chosen)
	{
		crew.EnqueueCommand(StringTable.GetText262(), chosen);
	}

	private void OnRecognitionCompleted()
	{
		crew.EnqueueCommand(StringTable.GetText261(), null);
	}
}
