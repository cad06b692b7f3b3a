using System.IO;
using Advisories;
using App.Text;

namespace App;

public sealed partial class WaveOutPlayer
{
	/// <summary>
	/// A clip's sample rate and its three listener tracks: the WAV file of that name in the clip
	/// folder, else the pak entry of that name. Each channel of the clip is one track, up to three;
	/// tracks the clip does not have stay empty. Null, logged, when there is no such clip.
	/// </summary>
	private (int Rate, short[][] Tracks)? LoadClip(string file)
	{
		string path = Path.Combine(sponsorsDir, file);
		byte[]? data = File.Exists(path) ? File.ReadAllBytes(path) : Pak is { } pak && pak.HasEntry(file) ? pak.GetEntry(file) : null;
		if (data == null)
		{
			log(StringTable.ClipMissing() + file);
			return null;
		}
		(byte[] format, byte[] pcm) = WaveAudio.ParseWave(data);
		int channels = Math.Max(1, (int)BitConverter.ToInt16(format, 2));
		int frames = pcm.Length / (2 * channels);
		short[][] tracks = [[], [], []];
		for (int c = 0; c < Math.Min(channels, 3); c++)
		{
			tracks[c] = new short[frames];
			for (int i = 0; i < frames; i++)
			{
				tracks[c][i] = BitConverter.ToInt16(pcm, (i * channels + c) * 2);
			}
		}
		return (BitConverter.ToInt32(format, 4), tracks);
	}

	/// <summary>The clips of a group, found once: the WAV files of the clip folder and the pak entries whose names start with the group.</summary>
	private List<string> FindPresetFiles(string group)
	{
		lock (lockObj)
		{
			if (!soundsByStem.TryGetValue(group, out List<string>? files))
			{
				files = Directory.Exists(sponsorsDir) ? Directory.GetFiles(sponsorsDir, group + StringTable.WaveFilePattern()).Select(Path.GetFileName).ToList() : [];
				if (Pak is { } pak)
				{
					files.AddRange(pak.Keys.Where(key => key.StartsWith(group, StringComparison.OrdinalIgnoreCase)));
				}
				soundsByStem[group] = files;
			}
			return files;
		}
	}
}
