using Advisories;
using App.Text;
using Xunit;

public class AudioTests
{
    [Fact]
    public void PakArchiveWrittenThenReadBackFromDisk()
    {
        // Entries go in out of name order, yet each is read back by its name.
        byte[] pak = PakArchive.CreateArchive([("b/two", new byte[] { 4, 5 }), ("a/one", new byte[] { 1, 2, 3 })]);
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, pak);
        var archive = PakArchive.OpenFile(path);
        Assert.True(archive.HasEntry("a/one"));
        Assert.Equal(new byte[] { 1, 2, 3 }, archive.GetEntry("a/one"));
        Assert.Equal(new byte[] { 4, 5 }, archive.GetEntry("b/two"));
        Assert.Throws<KeyNotFoundException>(() => archive.GetEntry("c"));
        File.Delete(path);
    }

    [Fact]
    public void PakArchiveRejectsBadMagicAndTruncatedIndex()
    {
        byte[] pak = PakArchive.CreateArchive([("clip", new byte[] { 9 })]);
        // Fifteen bytes cut into the archive, and the failure must be InvalidDataException rather
        // than an index error.
        Assert.Throws<InvalidDataException>(() => new PakArchive(pak.Take(15).ToArray()));
        // Overwriting the first byte breaks the magic.
        pak[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => new PakArchive(pak));
    }

    [Fact]
    public void WaveWithoutRiffHeaderIsRejected()
    {
        Assert.Throws<InvalidDataException>(() => WaveAudio.ParseWave(new byte[8]));
        // Eight bytes are too short, while 64 zero bytes are long enough but carry no RIFF header.
        Assert.Throws<InvalidDataException>(() => WaveAudio.ParseWave(new byte[64]));
    }

    [Fact]
    public void ScaleVolumeClampsAndJoinClipsInsertsGap()
    {
        byte[] pcm = BitConverter.GetBytes((short)20000).Concat(BitConverter.GetBytes((short)-100)).ToArray();
        // 20000 * 2 = 40000 is above 32767, so it clamps to short.MaxValue, while -100 * 2 = -200
        // fits.
        WaveAudio.ScaleVolume(pcm, 2);
        Assert.Equal(short.MaxValue, BitConverter.ToInt16(pcm, 0));
        Assert.Equal(-200, BitConverter.ToInt16(pcm, 2));
        byte[] clip = new byte[2000];
        // The null clip adds no bytes, so a single 200-byte gap sits between the two clips.
        byte[]? joined = WaveAudio.JoinClips([clip, null, clip], 1000, 1, crossfadeMs: 0, gapMs: 100);
        Assert.Equal(2000 + 200 + 2000, joined!.Length);
    }

    [Fact]
    public void NumbersAndRunwaysAreSpoken()
    {
        Assert.Equal(StringTable.GetString2764() + StringTable.LoadString77() + StringTable.LoadString202(), LevelPhrases.IntegerToWords(22));
        Assert.Equal(string.Join(" ", StringTable.LoadString202(), StringTable.LoadString205(), StringTable.LoadString200()), LevelPhrases.IntegerToWords(250));
        Assert.Equal(StringTable.GetString2743() + StringTable.LoadString203(), LevelPhrases.IntegerToWords(-3));
        Assert.Equal(StringTable.LoadString200() + " " + StringTable.LoadString208() + StringTable.LoadString124(), LevelPhrases.ToOrdinalWords("8"));
        // "NaN" yields null, not double.NaN.
        Assert.Null(LevelPhrases.ParseNumber("NaN"));
        Assert.Equal(1500d, LevelPhrases.ParseNumber("1500"));
    }
}
