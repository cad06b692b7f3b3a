/*
 * Plays audio files through the Windows waveOut API on three lanes, each served by its own
 * background worker thread. A submitted file replaces whatever that lane is playing. The worker
 * loads the clip through the owner's LoadClip, mixes its three tracks with per-track gains into
 * mono 16-bit PCM, and streams the result through a ring of four unmanaged buffers. Gains come
 * from the shared mix set by SetGains unless a request carries its own, and changes are ramped
 * across each buffer. The output device is looked up by name each time it is needed, and the sound
 * archive is opened lazily, once, under a lock.
 */
using System.IO;
using System.Runtime.InteropServices;
using Advisories;
using App.Text;
using static App.Efb.CrewPaxAudio;

namespace App;

public sealed partial class WaveOutPlayer : IDisposable
{
	private readonly string sponsorsDir;
	private readonly Action<string> log;
	/// <summary>
	/// Indexed by the Channel value in Play, so the enum's values must stay within 0–2. SetVolume
	/// always uses lane 0.
	/// </summary>
	private readonly ChannelWorker[] playbackSlots;

	/// <summary>
	/// Volatile so worker threads see a replaced array; SetGains stores the caller's array itself
	/// rather than a copy.
	/// </summary>
	private volatile double[] gains = new double[3];
	public string Device { set; get; } = StringTable.GetText33();

	private readonly Dictionary<string, List<string>> soundsByStem = [];
	private readonly object lockObj = new();
	/// <summary>
	/// pakChecked records that the lookup ran, so a missing archive is not searched for again and
	/// pakLoaded simply stays null.
	/// </summary>
	private PakArchive? pakLoaded;
	private bool pakChecked;

	public WaveOutPlayer(string dir, Action<string> logger)
	{
		sponsorsDir = dir;
		log = logger;
		playbackSlots = [new ChannelWorker(this, StringTable.Ic()), new ChannelWorker(this, StringTable.ID()), new ChannelWorker(this, StringTable.Id())];
	}

	/// <summary>Sets the gains of the three mixed tracks; any other count silences them all.</summary>
	public void SetGains(double[] crewGains)
	{
		// For example, a two-element array gives {0, 0, 0}, so every track is muted.
		gains = crewGains.Length == 3 ? crewGains : new double[3];
	}

	/// <summary>Play a specific file on a lane.</summary>
	public void Play(Channel chan, string file) => playbackSlots[(int)chan].Submit(file);

	/// <summary>Play a random member of a named group on a lane.</summary>
	public void PlayRandomPreset(Channel chan, string group)
	{
		List<string> tracks = FindPresetFiles(group);
		// With no matching preset files, the group name itself is submitted as the file to play.
		Play(chan, tracks.Count > 0 ? tracks[Random.Shared.Next(tracks.Count)] : group);
	}

	/// <summary>Play a file explicitly at 0..2× volume on the first lane.</summary>
	public void SetVolume(string file, double volume) =>
		playbackSlots[0].Submit(file, [Math.Clamp(volume, 0.0, 2.0), 0.0, 0.0]);

	/// <summary>
	/// Only signals the workers; it does not wait for them. Each thread leaves its playback loop
	/// once Cut turns true, and the finally block of PlayTracks still releases the device.
	/// </summary>
	public void Dispose()
	{
		foreach (ChannelWorker playback in playbackSlots)
		{
			playback.RequestStop();
		}
	}

	private PakArchive? Pak
	{
		get
		{
			lock (lockObj)
			{
				if (pakChecked)
				{
					return pakLoaded;
				}
				string path = Path.Combine(sponsorsDir, StringTable.IG());
				try
				{
					if (File.Exists(path))
					{
						pakLoaded = PakArchive.OpenFile(path);
					}
				}
				catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
				{
					log(StringTable.Ig() + e.Message + StringTable.GetText54());
				}
				pakChecked = true;
				return pakLoaded;
			}
		}
	}

	/// <summary>Stops all lanes immediately.</summary>
	public void StopAll()
	{
		foreach (ChannelWorker playback in playbackSlots)
		{
			// The worker threads stay alive and go back to waiting for the next Submit.
			playback.ClearPending();
		}
	}

	/// <summary>
	/// Resamples 16-bit PCM from <paramref name="srcRate"/> to <paramref name="dstRate"/>,
	/// using linear interpolation.
	/// </summary>
	internal static short[] Resample(short[] pcm, int srcRate, int dstRate)
	{
		if (pcm.Length == 0 || srcRate == dstRate)
		{
			return pcm;
		}
		// The long cast keeps Length * dstRate from overflowing. For example, 1000 samples at
		// 22050 Hz become 2000 samples at 44100 Hz.
		short[] result = new short[(long)pcm.Length * dstRate / srcRate];
		double step = (double)srcRate / dstRate;
		for (int i = 0; i < result.Length; i++)
		{
			double src = i * step;
			int j = (int)src;
			double frac = src - j;
			// Clamping k makes the last source sample pair with itself. Trace with step 0.5 and i
			// = 3: src = 1.5, j = 1, frac = 0.5, so the output is the average of pcm[1] and
			// pcm[2].
			int k = Math.Min(j + 1, pcm.Length - 1);
			result[i] = (short)Math.Round(pcm[Math.Min(j, pcm.Length - 1)] * (1 - frac) + pcm[k] * frac);
		}
		return result;
	}

	// Resolves the user's chosen device to a waveOut index at play time. A device matches by
	// its exact name, or when the chosen name starts with it; no match means the default mapper.
	private int FindDeviceIndex() =>
		string.IsNullOrEmpty(Device) ? -1 : PeerList.OutputDevices().FindIndex(MatchesDevice);

	/// <summary>
	/// A chosen name "Speakers (USB)" matches a listed "Speakers". With no match FindIndex returns
	/// -1, which waveOut treats as the default mapper.
	/// </summary>
	private bool MatchesDevice(string name) =>
		name.Equals(Device, StringComparison.OrdinalIgnoreCase)
		|| Device.StartsWith(name, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Request handoff between Submit, RequestStop, ClearPending and Run goes through _lock with
	/// Wait and PulseAll. The thread is created on the first Submit.
	/// </summary>
	private sealed class ChannelWorker(WaveOutPlayer owner, string name)
	{
		private const int Buffers = 4;
		private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(3);

		private readonly object _lock = new();
		private string? pendingFile;
		private double[]? pendingGains;
		private double[]? activeGains;
		private bool cut;
		private bool stopping;
		private Thread? thread;

		public void Submit(string file, double[]? fixedGains = null)
		{
			lock (_lock)
			{
				pendingFile = file;
				pendingGains = fixedGains; // null = follow the shared mix
				// Setting cut makes any clip that is playing stop at its next check, so the newest
				// request wins and earlier pending ones are overwritten.
				cut = true;
				if (thread == null)
				{
					// A background thread does not keep the process alive after the application
					// exits.
					thread = new Thread(Run) { IsBackground = true, Name = StringTable.NI() + name };
					thread.Start();
				}
				Monitor.PulseAll(_lock);
			}
		}

		public void RequestStop()
		{
			lock (_lock)
			{
				stopping = true;
				cut = true;
				Monitor.PulseAll(_lock);
			}
		}

		public void ClearPending()
		{
			lock (_lock)
			{
				pendingFile = null;
				pendingGains = null;
				cut = true;
				Monitor.PulseAll(_lock);
			}
		}

		private void Run()
		{
			while (true)
			{
				string? file;
				lock (_lock)
				{
					// Monitor.Wait releases _lock while waiting, so Submit can get in and pulse.
					while (pendingFile == null && !stopping)
					{
						Monitor.Wait(_lock);
					}
					if (stopping)
					{
						break;
					}
					file = pendingFile;
					pendingFile = null;
					// The gains are taken together with the file, so a fixed-gain request keeps
					// its own gains for the whole clip.
					activeGains = pendingGains;
					pendingGains = null;
					// cut is cleared only after the request has been taken, so a Submit arriving
					// during playback sets it again and interrupts.
					cut = false;
				}
				try
				{
					(int, short[][])? clip = owner.LoadClip(file!);
					if (clip is { } loaded)
					{
						(int rate, short[][] tracks) = loaded;
						double[] fixedMix = activeGains ?? owner.gains;
						owner.log(StringTable.IH() + name + StringTable.dy() + file + StringTable.GetText49()
							+ ((double)tracks[0].Length / rate).ToString(StringTable.jT())
							+ StringTable.Ni() + fixedMix[0].ToString(StringTable.NJ()) + StringTable.GetText84()
							+ fixedMix[1].ToString(StringTable.NJ()) + StringTable.GetText84()
							+ fixedMix[2].ToString(StringTable.NJ()) + StringTable.Nj() + owner.FindDeviceIndex());
						PlayTracks(rate, tracks);
					}
				}
				catch (Exception e)
				{
					owner.log(StringTable.IH() + file + StringTable.NK() + e.Message + StringTable.GetText54());
				}
			}
		}

		/// <summary>True once a newer request, a clear or a stop is pending.</summary>
		private bool Cut
		{
			get
			{
				lock (_lock)
				{
					return cut || stopping;
				}
			}
		}

		private void PlayTracks(int rate, short[][] perListener)
		{
			// The longest track sets the length. Shorter tracks add nothing past their end, and
			// the mixing loop reads tracks 0 to 2, so at least three are expected.
			int total = perListener.Max(track => track.Length);
			// For example, 44100 Hz gives 3675 samples per buffer, about 83 ms; the 256-sample
			// floor covers very low rates.
			int bufferSamples = Math.Max(256, rate / 12);
			WaveFormat format = new()
			{
				FormatTag = 1, // WAVE_FORMAT_PCM
				Channels = 1,
				SamplesPerSec = rate,
				AvgBytesPerSec = rate * 2,
				BlockAlign = 2,
				BitsPerSample = 16
			};
			// If opening fails, nothing has been allocated yet, so the throw needs no cleanup.
			if (waveOutOpen(out nint speaker, owner.FindDeviceIndex(), ref format, 0, 0, 0) != 0)
			{
				throw new IOException(StringTable.jm());
			}
			int headerSize = Marshal.SizeOf<WaveHeader>();
			nint[] pointers = new nint[Buffers];
			nint[] pinned = new nint[Buffers];
			bool[] busy = new bool[Buffers];
			try
			{
				for (int i = 0; i < Buffers; i++)
				{
					pointers[i] = Marshal.AllocHGlobal(bufferSamples * 2);
					pinned[i] = Marshal.AllocHGlobal(headerSize);
				}

				short[] staging = new short[bufferSamples];
				// Holds the gains in effect at the start of the current buffer, so the ramp begins
				// where the previous buffer ended.
				double[] tickGains = (double[])(activeGains ?? owner.gains).Clone();
				int fed = 0;
				int slot = 0;
				while (fed < total && !Cut)
				{
					DateTime deadline = DateTime.UtcNow + WriteTimeout;
					// Flags bit 1 is WHDR_DONE. A slot that was never written is not busy and is
					// filled at once; otherwise the loop polls until the device hands the slot
					// back.
					while (busy[slot] && (Marshal.PtrToStructure<WaveHeader>(pinned[slot]).Flags & 1) == 0)
					{
						if (Cut)
						{
							break;
						}
						if (DateTime.UtcNow > deadline)
						{
							// A device that never reports back would stall this loop - reset the
							// device before giving up.
							waveOutReset(speaker);
							throw new IOException(StringTable.Nk());
						}
						Thread.Sleep(10);
					}
					if (Cut)
					{
						break;
					}
					if (busy[slot])
					{
						// A header must be unprepared before its buffer is refilled and prepared
						// again.
						waveOutUnprepareHeader(speaker, pinned[slot], headerSize);
						busy[slot] = false;
					}

					int count = Math.Min(bufferSamples, total - fed);
					double[] mixNow = activeGains ?? owner.gains;
					for (int n = 0; n < count; n++)
					{
						// Gains are ramped across the buffer so a mix change doesn't step.
						double alpha = (double)n / count;
						double mixed = 0;
						for (int l = 0; l < 3; l++)
						{
							short[] track = perListener[l];
							if (fed + n < track.Length)
							{
								// Example: with a start gain of 1.0, a target of 0.5 and count
								// 100, sample 50 is scaled by 0.75.
								mixed += track[fed + n] * (tickGains[l] + (mixNow[l] - tickGains[l]) * alpha);
							}
						}
						// Clamping keeps loud mixes from wrapping around when narrowed to short.
						staging[n] = (short)Math.Clamp(Math.Round(mixed), short.MinValue, short.MaxValue);
					}
					tickGains = (double[])mixNow.Clone();
					Marshal.Copy(staging, 0, pointers[slot], count);

					WaveHeader header = new()
					{
						Data = pointers[slot],
						BufferLength = count * 2
					};
					// The new header has zeroed Flags, so the done bit from the slot's previous
					// use is cleared before the write.
					Marshal.StructureToPtr(header, pinned[slot], false);
					waveOutPrepareHeader(speaker, pinned[slot], headerSize);
					if (waveOutWrite(speaker, pinned[slot], headerSize) != 0)
					{
						waveOutUnprepareHeader(speaker, pinned[slot], headerSize);
						throw new IOException(StringTable.NL());
					}
					busy[slot] = true;
					fed += count;
					slot = (slot + 1) % Buffers;
				}

				// Let the queued buffers drain before the device is closed.
				DateTime end = DateTime.UtcNow.AddSeconds(2);
				// Waits up to two seconds for queued buffers to finish, unless a newer request
				// cuts in first.
				while (!Cut && DateTime.UtcNow < end && Enumerable.Range(0, Buffers).Any(i => busy[i]
					&& (Marshal.PtrToStructure<WaveHeader>(pinned[i]).Flags & 1) == 0))
				{
					Thread.Sleep(10);
				}
			}
			finally
			{
				try
				{
					// The reset returns every queued buffer, so the unprepare and close calls
					// below can succeed. Unmanaged memory is freed only afterwards, so the driver
					// never touches freed buffers.
					waveOutReset(speaker);
				}
				catch (Exception)
				{
				}
				for (int i = 0; i < Buffers; i++)
				{
					if (busy[i] && pinned[i] != 0)
					{
						try
						{
							waveOutUnprepareHeader(speaker, pinned[i], headerSize);
						}
						catch (Exception)
						{
						}
					}
				}
				try
				{
					waveOutClose(speaker);
				}
				catch (Exception)
				{
				}
				for (int i = 0; i < Buffers; i++)
				{
					if (pointers[i] != 0)
					{
						Marshal.FreeHGlobal(pointers[i]);
					}
					if (pinned[i] != 0)
					{
						Marshal.FreeHGlobal(pinned[i]);
					}
				}
			}
		}
	}

	[DllImport("winmm.dll")] private static extern int waveOutOpen(out nint handle, nint deviceId, ref WaveFormat format, nint callback, nint instance, int flags);
	[DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint handle, nint header, int size);
	[DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint handle, nint header, int size);
	[DllImport("winmm.dll")] private static extern int waveOutWrite(nint handle, nint header, int size);
	[DllImport("winmm.dll")] private static extern int waveOutReset(nint handle);
	[DllImport("winmm.dll")] private static extern int waveOutClose(nint handle);

	/// <summary>
	/// Mirrors WAVEFORMATEX; field order and sizes must match the native layout, and ExtraSize
	/// stays 0 for PCM.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct WaveFormat
	{
		public short FormatTag;
		public short Channels;
		public int SamplesPerSec;
		public int AvgBytesPerSec;
		public short BlockAlign;
		public short BitsPerSample;
		public short ExtraSize;
	}

	/// <summary>
	/// Mirrors WAVEHDR; PlayTracks reads Flags from unmanaged memory at this layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct WaveHeader
	{
		public nint Data;
		public int BufferLength;
		public int BytesRecorded;
		public nint User;
		public int Flags;
		public int Loops;
		public nint Next;
		public nint Reserved;
	}
}
