using System.IO;
using System.Runtime.InteropServices;
using App.Text;
using ZalmeVex.Core;

namespace App;

/// <summary>
/// The crew's voices: the voice packs installed in the voice folders, the sound output devices,
/// and the voice settings the crew controller applies.
/// </summary>
public sealed class PeerList : IDisposable
{
	public bool Enabled { get; set; } = true;
	public int Volume { get; set; } = 100;
	public string Device { get; set; } = StringTable.GetText33();
	public int AttendantVolume { get; set; } = 100;
	public bool Headset { get; set; } = true;
	public Dictionary<Speaker, string> Voices { get; } = new();

	/// <summary>Nothing is being spoken.</summary>
	public bool Idle => true;

	/// <summary>Stops what is being spoken.</summary>
	public void Silence()
	{
	}

	/// <summary>The installed voice packs: the entries of the program's and the user's voice folders.</summary>
	public List<string> VoicePacks() =>
		new[] { AppHost.Folders.Voices, AppHost.Folders.UserVoices }
			.Where(Directory.Exists)
			.SelectMany(Directory.EnumerateFileSystemEntries)
			.Select(Path.GetFileNameWithoutExtension)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

	/// <summary>The names of the sound output devices; a name's index is its waveOut device id.</summary>
	public static List<string> OutputDevices()
	{
		List<string> names = [];
		try
		{
			int count = waveOutGetNumDevs();
			for (int i = 0; i < count; i++)
			{
				OutputCaps caps = new();
				names.Add(waveOutGetDevCapsW(i, ref caps, Marshal.SizeOf<OutputCaps>()) == 0 ? caps.Name : StringTable.GetText33());
			}
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
		}
		return names;
	}

	public void Dispose()
	{
	}

	[DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
	[DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(nint deviceId, ref OutputCaps caps, int size);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct OutputCaps
	{
		public ushort ManufacturerId;
		public ushort ProductId;
		public uint DriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
		public uint Formats;
		public ushort Channels;
		public ushort Reserved;
		public uint Support;
	}
}
