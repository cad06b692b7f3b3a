// Stand-in for the Vosk offline speech engine: the package is not served here. It has only the
// members SpeechRecognizer calls. It loads from the model folder SpeechRecognizer checks, takes the
// grammar (a JSON list of phrases) and the audio, and answers in the engine's JSON shape, its field
// names taken from the string-table members the program reads them by. It does no speech
// recognition: audio louder than near-silence is taken to be the grammar's first phrase.
using System.IO;
using System.Text.Json;
using App.Text;

namespace Vosk;

public static class Vosk
{
    public static void SetLogLevel(int level) { }
}

public sealed class Model : IDisposable
{
    public Model(string path)
    {
        if (!Directory.Exists(path)) throw new IOException("Failed to create a model");
    }

    public void Dispose() { }
}

public sealed class VoskRecognizer : IDisposable
{
    private readonly float sampleRate;
    private readonly string[] phrases;
    private bool words;
    private long samples;
    private double energy;

    public VoskRecognizer(Model model, float sampleRate, string grammar)
    {
        this.sampleRate = sampleRate;
        phrases = JsonSerializer.Deserialize<string[]>(grammar) ?? [];
    }

    public void SetWords(bool words) => this.words = words;

    public bool AcceptWaveform(byte[] data, int length)
    {
        for (int i = 0; i + 1 < length; i += 2)
        {
            energy += Math.Abs((short)(data[i] | data[i + 1] << 8));
            samples++;
        }
        return false;
    }

    public string FinalResult()
    {
        string text = samples > 0 && energy / samples > 500 ? phrases.FirstOrDefault(p => p != "[unk]") ?? "" : "";
        double seconds = samples / sampleRate;
        var list = text.Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => new Dictionary<string, object> { [StringTable.GetString3260()] = 1.0, ["end"] = seconds, ["start"] = 0.0, ["word"] = word }).ToArray();
        samples = 0;
        energy = 0;
        // The transcript stands under both names the program reads it by.
        var result = new Dictionary<string, object> { [StringTable.LoadString2449()] = text, [StringTable.HeardJsonField()] = text };
        if (words) result[StringTable.GetString3259()] = list;
        return JsonSerializer.Serialize(result);
    }

    public void Dispose() { }
}
