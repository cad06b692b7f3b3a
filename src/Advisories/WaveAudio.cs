/*
 * Reads RIFF/WAVE bytes into a 16-byte PCM format block plus 16-bit little-endian sample data,
 * decoding mono IMA ADPCM on the way. It also transforms such sample data: filtering, speech
 * processing, smoothing, volume scaling, joining clips with crossfades and panning mono to stereo.
 * Most processing converts shorts to doubles near ±1, runs cascaded BiquadFilter instances or
 * envelope followers, then rounds and clamps back to 16 bits. Filter objects carry per-sample
 * state, so each pass creates fresh instances rather than reusing one across channels or calls.
 */
using System.Text;
using App.Text;

namespace Advisories;

/// <summary>Shared DSP and codec helpers for sampled audio.</summary>
public static class WaveAudio
{
    /// <summary>Splits a PCM RIFF/WAVE into format and data chunks, accepting mono 4-bit IMA ADPCM data, which is decoded to PCM.</summary>
    public static (byte[] Format, byte[] Pcm) ParseWave(byte[] data)
    {
        // The header must be at least 12 bytes, and bytes 0–3 and 8–11 must match two StringTable
        // values; otherwise parsing stops before any chunk is read.
        if (data.Length < 12
            || Encoding.ASCII.GetString(data, 0, 4) != StringTable.aGU()
            || Encoding.ASCII.GetString(data, 8, 4) != StringTable.aGu())
            throw new InvalidDataException(StringTable.aGV());
        // These stay null until a matching chunk is seen; if a chunk id repeats, the later chunk
        // overwrites the earlier one.
        byte[]? format = null;
        byte[]? pcm = null;
        int? sampleCount = null;
        // Walks chunk headers of 8 bytes (4-byte id, 4-byte little-endian size) starting right
        // after the 12-byte header, stopping when fewer than 8 bytes remain.
        for (int offset = 12; offset + 8 <= data.Length;)
        {
            string chunkId = Encoding.ASCII.GetString(data, offset, 4);
            // The declared size is capped at the bytes actually left, so a truncated or oversized
            // chunk yields a shorter payload instead of reading past the array.
            int chunkSize = (int)Math.Min(BitConverter.ToUInt32(data, offset + 4), (uint)(data.Length - offset - 8));
            if (chunkId == StringTable.aGv()) format = data.AsSpan(offset + 8, chunkSize).ToArray();
            if (chunkId == StringTable.rc()) pcm = data.AsSpan(offset + 8, chunkSize).ToArray();
            // A chunk with this id supplies the decoded sample count used to trim ADPCM output; it
            // is ignored when shorter than 4 bytes.
            if (chunkId == StringTable.aGW() && chunkSize >= 4) sampleCount = BitConverter.ToInt32(data, offset + 8);
            // Chunks are padded to even length, so an odd size skips one extra byte, e.g. size 7
            // advances 8 + 7 + 1 = 16 bytes.
            offset += 8 + chunkSize + (chunkSize & 1);
        }
        // Fields up to bits-per-sample occupy the first 16 bytes of the format chunk, so anything
        // shorter cannot be interpreted.
        if (format is null || format.Length < 16 || pcm is null) throw new InvalidDataException(StringTable.aGw());
        int formatTag = BitConverter.ToUInt16(format, 0);
        int channels = BitConverter.ToInt16(format, 2);
        int sampleRate = BitConverter.ToInt32(format, 4);
        int bitsPerSample = BitConverter.ToInt16(format, 14);
        // Plain 16-bit PCM is passed through with any channel count; other PCM bit depths fall
        // through to the final throw.
        if (formatTag == 1 && bitsPerSample == 16)
        {
            int blockAlign = BitConverter.ToInt16(format, 12);
            // A zero or negative block alignment is replaced by two bytes per channel, at least
            // one channel.
            if (blockAlign <= 0) blockAlign = Math.Max(1, channels) * 2;
            // Only the first 16 format bytes are kept, and a trailing partial frame is dropped,
            // e.g. blockAlign 4 with 10 data bytes returns 8.
            return (format.AsSpan(0, 16).ToArray(), pcm.Length % blockAlign == 0 ? pcm : pcm.AsSpan(0, pcm.Length - pcm.Length % blockAlign).ToArray());
        }
        // Format tag 0x11 is IMA ADPCM; only mono 4-bit data is accepted.
        if (formatTag == 0x11 && channels == 1 && bitsPerSample == 4)
        {
            int adpcmBlockAlign = BitConverter.ToInt16(format, 12);
            byte[] decoded = DecodeAdpcmBlocks(pcm, adpcmBlockAlign, sampleCount);
            // The returned format describes the decoded output (mono, 16-bit), not the ADPCM
            // source.
            return (BuildWaveFormat(sampleRate, 1), decoded);
        }
        throw new InvalidDataException(StringTable.aGX());
    }

    /// <summary>Creates a canonical signed 16-bit PCM format chunk payload.</summary>
    public static byte[] BuildWaveFormat(int sampleRate, int channels = 1)
    {
        // A channel count of zero or less is treated as mono.
        channels = Math.Max(1, channels);
        short blockAlign = (short)(channels * 2);
        byte[] format = new byte[16];
        BitConverter.GetBytes((short)1).CopyTo(format, 0);
        BitConverter.GetBytes((short)channels).CopyTo(format, 2);
        BitConverter.GetBytes(sampleRate).CopyTo(format, 4);
        // Byte rate is sample rate times block alignment, e.g. 22050 Hz mono gives 22050 × 2 =
        // 44100.
        BitConverter.GetBytes(sampleRate * blockAlign).CopyTo(format, 8);
        BitConverter.GetBytes(blockAlign).CopyTo(format, 12);
        BitConverter.GetBytes((short)16).CopyTo(format, 14);
        return format;
    }

    /// <summary>Expands IMA ADPCM blocks of the given size. Each block carries its own predictor preamble.</summary>
    public static byte[] DecodeAdpcmBlocks(byte[] data, int blockSize, int? sampleCount = null)
    {
        // Each block needs a 4-byte header plus at least one data byte.
        if (blockSize < 5) throw new InvalidDataException(StringTable.aGx());
        var samples = new List<short>(data.Length * 2);
        // A final block may be shorter than blockSize; it is decoded as long as its 4-byte header
        // is present.
        for (int blockStart = 0; blockStart + 4 <= data.Length; blockStart += blockSize)
        {
            int blockEnd = Math.Min(data.Length, blockStart + blockSize);
            // Header bytes 0–1 hold the starting predictor as a signed 16-bit value, byte 2 the
            // step index (clamped into the table) and byte 3 is not read.
            int predictor = BitConverter.ToInt16(data, blockStart);
            int stepIndex = Math.Clamp((int)data[blockStart + 2], 0, StepTable.Length - 1);
            // The header predictor is itself the first output sample, so a 256-byte block yields 1
            // + 252 × 2 = 505 samples.
            samples.Add((short)predictor);
            for (int position = blockStart + 4; position < blockEnd; position++)
            {
                // Each data byte holds two 4-bit codes, low nibble decoded first.
                foreach (int nibble in new[] { data[position] & 0xF, data[position] >> 4 })
                {
                    int step = StepTable[stepIndex];
                    // The difference is built from step/8 plus step, step/2 and step/4 for bits 2,
                    // 1 and 0; e.g. step 7 and nibble 5 give 0 + 7 + 1 = 8, added because bit 3 is
                    // clear.
                    int diff = step >> 3;
                    if ((nibble & 4) != 0) diff += step;
                    if ((nibble & 2) != 0) diff += step >> 1;
                    if ((nibble & 1) != 0) diff += step >> 2;
                    predictor = (nibble & 8) != 0 ? predictor - diff : predictor + diff;
                    predictor = Math.Clamp(predictor, short.MinValue, short.MaxValue);
                    // The step index moves by the table entry for this code and is clamped, e.g.
                    // nibble 5 raises it by 4.
                    stepIndex = Math.Clamp(stepIndex + IndexTable[nibble], 0, StepTable.Length - 1);
                    samples.Add((short)predictor);
                }
            }
        }
        // A positive sample count smaller than the decoded total trims the padding decoded from
        // the final block; otherwise all decoded samples are kept.
        int count = sampleCount is > 0 && sampleCount.Value < samples.Count ? sampleCount.Value : samples.Count;
        byte[] result = new byte[count * 2];
        for (int i = 0; i < count; i++)
        {
            // Samples are written little-endian, low byte first.
            result[2 * i] = (byte)(samples[i] & 0xFF);
            result[2 * i + 1] = (byte)((samples[i] >> 8) & 0xFF);
        }
        return result;
    }

    /// <summary>Runs the speech processing chain on each channel in place.</summary>
    public static void ApplyPerChannel(byte[] pcm, int sampleRate, int channels, bool addNoise = true, int seed = 7)
    {
        channels = Math.Max(1, channels);
        double rate = Math.Max(1, sampleRate);
        for (int channel = 0; channel < channels; channel++)
        {
            // Counts interleaved samples belonging to this channel; with 5 samples and 2 channels,
            // channel 0 gets (5 + 1) / 2 = 3 and channel 1 gets (5 − 1 + 1) / 2 = 2. A trailing
            // odd byte is ignored.
            int frameCount = (pcm.Length / 2 - channel + channels - 1) / channels;
            if (frameCount <= 0) continue;
            var input = new double[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                int offset = 2 * (i * channels + channel);
                // Decoding divides by 32768 while encoding below multiplies by 32767, so values
                // map into roughly ±1.
                input[i] = (short)(pcm[offset] | pcm[offset + 1] << 8) / 32768.0;
            }
            // Each channel gets its own seed, so added noise differs between channels but is
            // repeatable for the same seed.
            double[] processed = ApplySpeechChain(input, rate, addNoise, seed + channel);
            for (int i = 0; i < frameCount; i++)
            {
                int offset = 2 * (i * channels + channel);
                // Results are rounded and clamped to the 16-bit range before being written back in
                // place.
                var value = (short)Math.Clamp(Math.Round(processed[i] * 32767.0), short.MinValue, short.MaxValue);
                pcm[offset] = (byte)value;
                pcm[offset + 1] = (byte)(value >> 8);
            }
        }
    }

    /// <summary>Converts decibels to linear amplitude.</summary>
    private static double DbToLinear(double decibels) => Math.Pow(10.0, decibels / 20.0);

    /// <summary>Calculates RMS while ignoring samples below a -45 dB floor.</summary>
    private static double GatedRms(double[] samples)
    {
        double sum = 0;
        int counted = 0;
        int quiet = 0;
        foreach (double sample in samples)
        {
            // Only samples above −45 dB (about 0.0056 of full scale) contribute, so silence does
            // not pull the level down.
            if (Math.Abs(sample) > DbToLinear(-45)) { sum += sample * sample; counted++; }
            else quiet++;
        }
        // Returns 0 when every sample is at or below the floor, including an empty array.
        return counted > 0 ? Math.Sqrt(sum / counted) : 0;
    }

    /// <summary>Applies separate attack and release smoothing to an RMS envelope.</summary>
    private static double[] FollowEnvelope(double[] samples, double sampleRate, double attack, double release)
    {
        // One-pole smoothing coefficients from time constants in seconds; attack 0.003 s at 48 kHz
        // gives exp(−1/144) ≈ 0.9931.
        double attackCoeff = Math.Exp(-1 / (attack * sampleRate));
        double releaseCoeff = Math.Exp(-1 / (release * sampleRate));
        double power = 0;
        var envelope = new double[samples.Length];
        for (int i = 0; i < samples.Length; i++)
        {
            double squared = samples[i] * samples[i];
            // The attack coefficient is used while the squared input exceeds the running power,
            // the release coefficient while it falls.
            double coeff = squared > power ? attackCoeff : releaseCoeff;
            power = coeff * power + (1 - coeff) * squared;
            envelope[i] = Math.Sqrt(power);
        }
        return envelope;
    }

    /// <summary>Low-pass filters 16-bit samples and rescales the result to a fixed fraction of the input level.</summary>
    public static short[] ApplyVoiceBandFilter(short[] samples, int sampleRate, int channels)
    {
        // Empty input or a non-positive channel count returns the same array instance unchanged.
        if (samples.Length == 0 || channels <= 0) return samples;
        var input = samples.Select(static r => r / 32768.0).ToArray();
        var filtered = new double[input.Length];
        for (int ch = 0; ch < channels; ch++)
        {
            // De-interleaves one channel by taking every element whose index modulo the channel
            // count equals this channel.
            var channelInput = input.Where((_, i) => i % channels == ch).ToArray();
            // Mono input runs two low-passes at 2400 and 3200 Hz; multichannel input runs
            // low-passes at 850 and 1300 Hz and a 145 Hz high-pass, with new filter instances per
            // channel.
            var channelFiltered = channels == 1
                ? ApplyFilters(channelInput, BiquadFilter.CreateLowPass(sampleRate, 2400, 0.707), BiquadFilter.CreateLowPass(sampleRate, 3200, 0.707))
                : ApplyFilters(channelInput, BiquadFilter.CreateLowPass(sampleRate, 850, 0.707), BiquadFilter.CreateLowPass(sampleRate, 1300, 0.707), BiquadFilter.CreateHighPass(sampleRate, 145, 0.707));
            for (int i = 0; i < channelFiltered.Length; i++) filtered[i * channels + ch] = channelFiltered[i];
        }
        // Output RMS is set to 32% of the input RMS for mono or 10% otherwise, before rounding and
        // clamping; the small offset inside RootMeanSquare keeps this division finite when the
        // filtered signal is silent.
        double gain = RootMeanSquare(input) / RootMeanSquare(filtered) * (channels == 1 ? .32 : .10);
        return filtered.Select(r => (short)Math.Clamp(Math.Round(r * gain * 32767.0), short.MinValue, short.MaxValue)).ToArray();
    }

    private static double[] ApplyFilters(double[] samples, params BiquadFilter[]? filters)
    {
        // Works on a copy, so the caller's array is not changed.
        var output = (double[])samples.Clone();
        // Filters run in argument order as a cascade, each over the whole array before the next; a
        // null or empty list returns the plain copy.
        if (filters is not null) foreach (BiquadFilter filter in filters) for (int i = 0; i < output.Length; i++) output[i] = filter.Process(output[i]);
        return output;
    }

    internal static double[] ApplySpeechChain(double[] samples, double sampleRate, bool addNoise, int seed)
    {
        int count = samples.Length;
        // The gated input level is remembered so the output can be matched back to it near the
        // end.
        double inputLevel = GatedRms(samples);
        // Input with no sample above the −45 dB floor is returned as an unprocessed copy.
        if (inputLevel <= 0) return (double[])samples.Clone();
        var random = new Random(seed);
        // First shaping stage: 200 Hz high-pass, −2 dB low shelf at 450 Hz and a +4.5 dB peak at 3
        // kHz.
        var shaped = ApplyFilters(samples,
            BiquadFilter.CreateHighPass(sampleRate, 200, .7071),
            BiquadFilter.CreateLowShelf(sampleRate, 450, -2),
            BiquadFilter.CreatePeaking(sampleRate, 3000, 1, 4.5));
        if (addNoise)
        {
            // Fast envelope of the original input (3 ms attack, 30 ms release) marks where speech
            // is present.
            var speechEnvelope = FollowEnvelope(samples, sampleRate, .003, .03);
            var gate = new double[count];
            // The gate is 1 where that envelope exceeds −42 dB and 0 elsewhere.
            for (int i = 0; i < count; i++) gate[i] = speechEnvelope[i] > DbToLinear(-42) ? 1 : 0;
            // Smoothing the 0/1 gate (10 ms attack, 250 ms release) lets the noise fade in and out
            // instead of switching abruptly.
            double[] gateEnvelope = FollowEnvelope(gate, sampleRate, .01, .25);
            double[] noise = PinkNoise(count, random);
            // The pink noise is band-limited to roughly 150–2200 Hz before mixing.
            noise = ApplyFilters(noise, BiquadFilter.CreateHighPass(sampleRate, 150, .7071), BiquadFilter.CreateLowPass(sampleRate, 2200, .7071));
            double noiseRms = Math.Sqrt(noise.Sum(static r => r * r) / count);
            // Noise is scaled to sit 37 dB below the gated level of the shaped signal; zero noise
            // RMS disables it.
            double shapedLevel = GatedRms(shaped), noiseGain = noiseRms > 0 ? DbToLinear(-37) * shapedLevel / noiseRms : 0;
            // The square root of the gate envelope shapes the noise gain per sample.
            for (int i = 0; i < count; i++) shaped[i] += noise[i] * Math.Sqrt(gateEnvelope[i]) * noiseGain;
        }
        double[] envelope = FollowEnvelope(shaped, sampleRate, .006, .2);
        double threshold = DbToLinear(-24), makeup = DbToLinear(5);
        // Compressor with a −24 dB threshold: above it gain is (envelope/threshold)^−0.6, e.g. 12
        // dB over gives about −7.2 dB, leaving 4.8 dB over; a fixed +5 dB makeup applies
        // everywhere.
        for (int i = 0; i < count; i++) shaped[i] *= (envelope[i] > threshold ? Math.Pow(envelope[i] / threshold, -.6) : 1) * makeup;
        // A 300 Hz high-pass followed by two 7500 Hz low-passes whose Q values (0.5412, 1.3066)
        // form a fourth-order Butterworth response.
        shaped = ApplyFilters(shaped,
            BiquadFilter.CreateHighPass(sampleRate, 300, .7071),
            BiquadFilter.CreateLowPass(sampleRate, 7500, .5412),
            BiquadFilter.CreateLowPass(sampleRate, 7500, 1.3066));
        double drive = 1.05, driveNorm = Math.Tanh(drive);
        // Soft saturation with tanh; dividing by tanh(1.05) keeps an input of ±1 at exactly ±1.
        for (int i = 0; i < count; i++) shaped[i] = Math.Tanh(shaped[i] * drive) / driveNorm;
        shaped = ApplyFilters(shaped,
            BiquadFilter.CreateLowShelf(sampleRate, 400, -2),
            BiquadFilter.CreatePeaking(sampleRate, 2500, 1.2, 1),
            BiquadFilter.CreateLowPass(sampleRate, 8500, .7071));
        // Restores the gated level measured at the start, so the chain changes timbre but not
        // overall loudness.
        double outputLevel = GatedRms(shaped), levelGain = outputLevel > 0 ? inputLevel / outputLevel : 1;
        for (int i = 0; i < count; i++) shaped[i] *= levelGain;
        if (addNoise)
        {
            var hiss = new double[count];
            // Gaussian white noise high-passed at 3 kHz is added at a fixed −68 dB regardless of
            // signal level.
            for (int i = 0; i < count; i++) hiss[i] = GaussianSample(random);
            hiss = ApplyFilters(hiss, BiquadFilter.CreateHighPass(sampleRate, 3000, .7071));
            for (int i = 0; i < count; i++) shaped[i] += hiss[i] * DbToLinear(-68);
        }
        // Peak limiter: ceiling −1 dB (about 0.891), instant gain reduction and a 50 ms release
        // back toward unity.
        double ceiling = DbToLinear(-1), limiterGain = 1, release = Math.Exp(-1 / (.05 * sampleRate));
        for (int i = 0; i < count; i++)
        {
            // E.g. a sample of 1.2 at gain 1 exceeds the ceiling, so gain drops at once to 0.891 /
            // 1.2 ≈ 0.743 and the sample becomes 0.891.
            double level = Math.Abs(shaped[i]), target = level * limiterGain > ceiling ? ceiling / level : 1;
            limiterGain = target < limiterGain ? target : release * limiterGain + (1 - release) * Math.Min(1, target);
            shaped[i] *= limiterGain;
        }
        return shaped;
    }

    /// <summary>
    /// Box–Muller transform; using 1 − NextDouble keeps the logarithm argument in (0, 1], so it
    /// never becomes infinite.
    /// </summary>
    private static double GaussianSample(Random random) => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());

    private static double[] PinkNoise(int count, Random random)
    {
        var b = new[] { .049922035, -.095993537, .050612699, -.004408786 };
        var a = new[] { 1d, -2.494956002, 2.017265875, -.5221894 };
        var y = new double[count];
        double x0 = 0, x1 = 0, x2 = 0, y1 = 0, y2 = 0, y3 = 0, sum = 0;
        for (int i = 0; i < count; i++)
        {
            // Third-order recursive filter over Gaussian input: x0–x2 hold past inputs, y1–y3 past
            // outputs, and the leading denominator coefficient 1 is implied.
            double e = GaussianSample(random), v = b[0] * e + b[1] * x0 + b[2] * x1 + b[3] * x2 - a[1] * y1 - a[2] * y2 - a[3] * y3;
            x2 = x1; x1 = x0; x0 = e; y3 = y2; y2 = y1; y1 = v;
            y[i] = v; sum += v * v;
        }
        // The noise is normalised to unit RMS; the Max guard avoids dividing by zero when count is
        // 0.
        double rms = Math.Sqrt(sum / Math.Max(1, count));
        if (rms > 0) for (int i = 0; i < count; i++) y[i] /= rms;
        return y;
    }

    /// <summary>Applies a two-pole low-pass to each channel and scales the result.</summary>
    public static void SmoothSamples(byte[] pcm, int sampleRate, int channels, double cutoff = 500, double gain = .2)
    {
        channels = Math.Max(1, channels);
        // One-pole smoothing factor from the cutoff, e.g. 500 Hz at 48 kHz gives 1 − exp(−0.0654)
        // ≈ 0.063.
        double alpha = 1 - Math.Exp(-2 * Math.PI * cutoff / Math.Max(1, sampleRate));
        // Two cascaded one-pole stages per channel, with state kept separately for each channel
        // and carried across the whole buffer.
        var firstStage = new double[channels];
        var secondStage = new double[channels];
        for (int offset = 0, i = 0; offset + 1 < pcm.Length; offset += 2, i++)
        {
            // The running sample counter modulo the channel count identifies the channel of
            // interleaved data.
            int channel = i % channels;
            double sample = (short)(pcm[offset] | pcm[offset + 1] << 8);
            firstStage[channel] += alpha * (sample - firstStage[channel]);
            secondStage[channel] += alpha * (firstStage[channel] - secondStage[channel]);
            // The clamped value is truncated toward zero by the cast, not rounded.
            var value = (short)Math.Clamp(secondStage[channel] * gain, short.MinValue, short.MaxValue);
            pcm[offset] = (byte)value;
            pcm[offset + 1] = (byte)(value >> 8);
        }
    }

    /// <summary>Scales every 16-bit sample by the given factor.</summary>
    public static void ScaleVolume(byte[] pcm, double factor)
    {
        // Factors within 0.001 of 1 leave the buffer untouched.
        if (Math.Abs(factor - 1) < .001) return;
        for (int offset = 0; offset + 1 < pcm.Length; offset += 2)
        {
            // Rounded then clamped, e.g. 20000 × 2 = 40000 saturates to 32767.
            int value = (int)Math.Round(BitConverter.ToInt16(pcm, offset) * factor);
            value = Math.Clamp(value, short.MinValue, short.MaxValue);
            pcm[offset] = (byte)(value & 0xFF);
            pcm[offset + 1] = (byte)((value >> 8) & 0xFF);
        }
    }

    /// <summary>
    /// Joins PCM clips on one timeline with short equal-power crossfades.
    /// A null entry inserts a silent gap.
    /// </summary>
    public static byte[]? JoinClips(IReadOnlyList<byte[]?> clips, int sampleRate,
                                   int channels, int crossfadeMs = 8, int gapMs = 250)
    {
        // An empty list yields an empty array; a single clip is returned as is, or empty if it is
        // null, without trimming.
        if (clips.Count == 0) return [];
        if (clips.Count == 1) return clips[0] ?? [];
        channels = Math.Max(1, channels);
        int rate = Math.Max(1, sampleRate);
        // Crossfade length in frames, e.g. 24000 Hz and 8 ms give 192 frames.
        int crossfadeFrames = Math.Max(0, rate * crossfadeMs / 1000);
        // Gap length counted in samples across all channels, e.g. 24000 Hz, 250 ms and 2 channels
        // give 12000.
        int gapSamples = Math.Max(0, rate * gapMs / 1000) * channels;
        var parts = new List<short>();
        bool first = true;
        for (int i = 0; i < clips.Count; i++)
        {
            byte[]? clip = clips[i];
            if (clip is null)
            {
                // A null entry adds silence only after some output exists, so leading nulls add
                // nothing while each later null adds one gap; the next clip then starts without a
                // crossfade.
                if (parts.Count > 0 && gapSamples > 0) { for (int p = 0; p < gapSamples; p++) parts.Add(0); first = true; }
                continue;
            }
            // A clip's start is trimmed only when it follows earlier output with no gap in
            // between, and its end only when a non-null clip comes next.
            bool dither = !first;
            bool fadeOut = i + 1 < clips.Count && clips[i + 1] is not null;
            short[] source = TrimClip(clip, rate, channels, dither, fadeOut);
            if (source.Length == 0) continue;
            // The first clip, or the first after a gap, is appended without blending.
            if (first || parts.Count == 0 || crossfadeFrames <= 1)
            {
                parts.AddRange(source);
                first = false;
                continue;
            }
            int oldFrames = parts.Count / channels;
            int newFrames = source.Length / channels;
            // The overlap is limited to half the frames of both the joined output and the new
            // clip.
            int overlap = Math.Min(crossfadeFrames, Math.Min(oldFrames / 2, newFrames / 2));
            if (overlap <= 1)
            {
                parts.AddRange(source);
                first = false;
                continue;
            }
            // The blend rewrites the last overlap frames already in the output in place, so the
            // result is overlap frames shorter than the plain sum.
            int offset = parts.Count - overlap * channels;
            for (int frame = 0; frame < overlap; frame++)
            {
                // The angle runs from 0 to π/2 inclusive, so the first blended frame is all old
                // clip, the last all new, and cos² + sin² = 1 keeps power constant.
                double p = (double)frame / (overlap - 1) * Math.PI / 2;
                double outGain = Math.Cos(p), inGain = Math.Sin(p);
                for (int ch = 0; ch < channels; ch++)
                {
                    int left = offset + frame * channels + ch;
                    int right = frame * channels + ch;
                    int blended = (int)Math.Round(parts[left] * outGain + source[right] * inGain);
                    parts[left] = (short)Math.Clamp(blended, short.MinValue, short.MaxValue);
                }
            }
            // Only the part of the new clip after the blended frames is appended.
            for (int i2 = overlap * channels; i2 < source.Length; i2++) parts.Add(source[i2]);
            first = false;
        }
        // The joined samples are serialised little-endian.
        var b = new byte[parts.Count * 2];
        for (int i = 0; i < parts.Count; i++)
        {
            b[2 * i] = (byte)(parts[i] & 0xFF);
            b[2 * i + 1] = (byte)((parts[i] >> 8) & 0xFF);
        }
        return b;
    }

    private static short[] TrimClip(byte[] pcm, int sampleRate, int channels, bool trimStart, bool trimEnd)
    {
        int bytesPerFrame = channels * 2;
        // A trailing partial frame is dropped.
        int frames = pcm.Length / bytesPerFrame;
        if (frames <= 0) return [];
        var samples = new short[frames * channels];
        for (int i = 0; i < samples.Length; i++) samples[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8);
        // Without trimming, the full converted clip is returned.
        if (!trimStart && !trimEnd) return samples;

        // Silence threshold of −46 dB in 16-bit units: 0.00501 × 32768 ≈ 164.
        int quiet = (int)Math.Round(DbToLinear(-46) * 32768);
        int first = -1, last = -1;
        for (int frame = 0; frame < frames; frame++)
        {
            bool allQuiet = true;
            for (int ch = 0; ch < channels; ch++)
            {
                int value = samples[frame * channels + ch];
                // A frame is loud when any channel exceeds the threshold; −32768 counts as loud
                // directly.
                if (value is short.MinValue || Math.Abs(value) > quiet) { allQuiet = false; break; }
            }
            if (!allQuiet) { if (first < 0) first = frame; last = frame; }
        }
        // An entirely quiet clip is returned untrimmed.
        if (first < 0) return samples;

        // Trimming keeps 18 ms of padding around the loud region and ramps over 4 ms, e.g. 432 and
        // 96 frames at 24 kHz.
        int pre = sampleRate * 18 / 1000, rampFrames = sampleRate * 4 / 1000;
        int start = trimStart ? Math.Max(0, first - pre) : 0;
        int end = trimEnd ? Math.Min(frames, last + pre + 1) : frames;
        int count = end - start;
        if (count <= 0) return [];
        var trimmed = new short[count * channels];
        Array.Copy(samples, start * channels, trimmed, 0, trimmed.Length);
        // A linear fade-in from 0 is applied only when the start was actually cut, limited to half
        // the kept length.
        int fadeIn = trimStart && start > 0 ? Math.Min(rampFrames, count / 2) : 0;
        for (int i = 0; i < fadeIn; i++)
        {
            double g = (double)i / Math.Max(1, fadeIn);
            for (int ch = 0; ch < channels; ch++) trimmed[i * channels + ch] = (short)Math.Round(trimmed[i * channels + ch] * g);
        }

        int fadeOut = trimEnd && end < frames ? Math.Min(rampFrames, count / 2) : 0;
        for (int i = 0; i < fadeOut; i++)
        {
            // Fade-out gain falls linearly and reaches 0 on the last kept frame.
            double g = (double)(fadeOut - 1 - i) / Math.Max(1, fadeOut);
            int at = (count - fadeOut + i) * channels;
            for (int ch = 0; ch < channels; ch++) trimmed[at + ch] = (short)Math.Round(trimmed[at + ch] * g);
        }
        return trimmed;
    }

    /// <summary>Adds short presence echoes to mono PCM and pans it to stereo with a small inter-channel delay.</summary>
    public static (byte[] Format, byte[] Pcm) ApplyStereoPan(byte[] pcm, int sampleRate, double pan)
    {
        int rate = Math.Max(1, sampleRate);
        // Input is read as mono 16-bit samples; empty input returns a stereo format with no data.
        int total = pcm.Length / 2;
        if (total <= 0) return (BuildWaveFormat(rate, 2), []);
        var mono = new double[total];
        for (int i = 0; i < total; i++) mono[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768.0;
        // Echo delays in samples for 4.5 ms and 9.2 ms, e.g. 216 and 442 at 48 kHz; the second is
        // always at least one sample after the first.
        int topMs = Math.Max(1, (int)Math.Round(.0045 * rate));
        int upperMs = Math.Max(topMs + 1, (int)Math.Round(.0092 * rate));
        // Output is lengthened by the longer delay so the last echo fits.
        int newFrames = total + upperMs;
        var padded = new double[newFrames];
        for (int i = 0; i < total; i++) padded[i] = mono[i];

        // Echoes are a 3800 Hz low-passed copy mixed in at −19 dB and −23 dB.
        double[] presence = ApplyFilters(mono, BiquadFilter.CreateLowPass(rate, 3800.0, .7071));
        double topGain = DbToLinear(-19.0), upperGain = DbToLinear(-23.0);
        for (int i = 0; i < total; i++)
        {
            padded[i + topMs] += presence[i] * topGain;
            padded[i + upperMs] += presence[i] * upperGain;
        }

        // Rescales so the gated level with echoes matches the dry input.
        double monoPeak = GatedRms(mono), paddedPeak = GatedRms(padded);
        if (monoPeak > 0 && paddedPeak > 0)
        {
            double normalise = monoPeak / paddedPeak;
            for (int i = 0; i < newFrames; i++) padded[i] *= normalise;
        }

        double c = Math.Clamp(pan, -1, 1);
        // Pan −1 to 1 maps to 0 to π/2; cos drives left and sin right, so centre gives about 0.707
        // on both (−3 dB) and −1 is left only.
        double theta = (c + 1) * Math.PI * .25;
        double cos = Math.Cos(theta), sin = Math.Sin(theta);
        // Delay up to 0.35 ms grows with pan distance, e.g. full pan at 48 kHz gives round(16.8) =
        // 17 samples.
        int maxDelay = (int)Math.Round(Math.Abs(c) * .00035 * rate);
        var left = new double[newFrames];
        var right = new double[newFrames];
        for (int i = 0; i < newFrames; i++)
        {
            // The channel opposite the pan direction reads a delayed sample, e.g. pan right delays
            // the left output; samples before the delay are silent.
            int delayedForRight = c > 0 ? i - maxDelay : i;
            int delayedForLeft = c < 0 ? i - maxDelay : i;
            left[i] = delayedForRight >= 0 ? padded[delayedForRight] * cos : 0;
            right[i] = delayedForLeft >= 0 ? padded[delayedForLeft] * sin : 0;
        }
        // Each channel is limited separately, so their gains can differ.
        LimitPeaks(left, rate);
        LimitPeaks(right, rate);
        // Four bytes per stereo frame, left then right, little-endian.
        var output = new byte[newFrames * 4];
        for (int i = 0; i < newFrames; i++)
        {
            var l = (short)Math.Clamp(Math.Round(left[i] * 32767), short.MinValue, short.MaxValue);
            var r = (short)Math.Clamp(Math.Round(right[i] * 32767), short.MinValue, short.MaxValue);
            int at = i * 4;
            output[at] = (byte)(l & 0xFF);
            output[at + 1] = (byte)(l >> 8);
            output[at + 2] = (byte)(r & 0xFF);
            output[at + 3] = (byte)(r >> 8);
        }
        return (BuildWaveFormat(rate, 2), output);
    }

    /// <summary>Limits peaks to -1 dBFS with instant attack and a smooth release.</summary>
    private static void LimitPeaks(double[] samples, double sampleRate)
    {
        // Ceiling is −1 dB (about 0.891); keep is the release coefficient for a 50 ms time
        // constant.
        double ceiling = DbToLinear(-1.0), gain = 1;
        double keep = Math.Exp(-1 / (.05 * sampleRate));
        for (int i = 0; i < samples.Length; i++)
        {
            double a = Math.Abs(samples[i]);
            // The test uses the previous gain, so a peak is reduced at once while gain recovers
            // only gradually.
            double target = a * gain > ceiling ? ceiling / a : 1;
            gain = target < gain ? target : keep * gain + (1 - keep) * Math.Min(1, target);
            samples[i] *= gain;
        }
    }

    /// <summary>
    /// IMA ADPCM step-index adjustments; the sign bit does not matter, so both halves repeat: codes
    /// with magnitude 0–3 step down by 1 and larger ones step up.
    /// </summary>
    private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
    /// <summary>
    /// IMA ADPCM quantiser step sizes, rising to 32767; the decoder clamps the index so it stays
    /// inside this table.
    /// </summary>
    private static readonly int[] StepTable = {
        7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,41,45,50,55,60,66,73,80,88,
        97,107,118,130,143,157,173,190,209,230,253,279,307,337,371,408,449,494,544,598,658,
        724,796,876,963,1060,1166,1282,1411,1552,1707,1878,2066,2272,2499,2749,3024,3327,3660,
        4026,4428,4871,5358,5894,6484,7132,7845,8630,9493,10442,11487,12635,13899,15289,16818,
        18500,20350,22385,24623,27086,29794,32767 };

    /// <summary>
    /// The 1e-12 added after the square root keeps the result above zero so it can be used as a
    /// divisor.
    /// </summary>
    internal static double RootMeanSquare(double[] samples)
        => Math.Sqrt(samples.Sum(static r => r * r) / samples.Length) + 1e-12;

    /// <summary>
    /// Second-order IIR filter with its own input and output history, so one instance must process
    /// one continuous signal.
    /// </summary>
    private sealed class BiquadFilter
    {
        private readonly double b0, b1, b2, a1, a2;
        private double x1, x2, y1, y2;
        private BiquadFilter(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            // Coefficients are divided by a0 so Process needs no leading division.
            this.b0 = b0 / a0;
            this.b1 = b1 / a0;
            this.b2 = b2 / a0;
            this.a1 = a1 / a0;
            this.a2 = a2 / a0;
        }
        public double Process(double input)
        {
            // Direct-form I: two past inputs and two past outputs combine with the current input.
            double output = b0 * input + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = input;
            y2 = y1;
            y1 = output;
            return output;
        }
        public static BiquadFilter CreateHighPass(double sampleRate, double frequency, double q)
        {
            // omega is the normalised angular frequency; alpha sets the bandwidth from Q.
            double omega = 2 * Math.PI * frequency / sampleRate, cos = Math.Cos(omega), alpha = Math.Sin(omega) / (2 * q);
            return new BiquadFilter((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }
        public static BiquadFilter CreateLowPass(double sampleRate, double frequency, double q)
        {
            double omega = 2 * Math.PI * frequency / sampleRate, cos = Math.Cos(omega), alpha = Math.Sin(omega) / (2 * q);
            return new BiquadFilter((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }
        public static BiquadFilter CreateLowShelf(double sampleRate, double frequency, double gainDb)
        {
            // amp = 10^(dB/40), so the shelf's amplitude change is amp², e.g. −2 dB gives amp ≈
            // 0.891 and amp² ≈ 0.794.
            double amp = Math.Pow(10, gainDb / 40), omega = 2 * Math.PI * frequency / sampleRate;
            double cos = Math.Cos(omega), alpha = Math.Sin(omega) / 2 * Math.Sqrt(2), beta = 2 * Math.Sqrt(amp) * alpha;
            return new BiquadFilter(amp * ((amp + 1) - (amp - 1) * cos + beta), 2 * amp * ((amp - 1) - (amp + 1) * cos),
                amp * ((amp + 1) - (amp - 1) * cos - beta), (amp + 1) + (amp - 1) * cos + beta,
                -2 * ((amp - 1) + (amp + 1) * cos), (amp + 1) + (amp - 1) * cos - beta);
        }
        public static BiquadFilter CreatePeaking(double sampleRate, double frequency, double q, double gainDb)
        {
            // At the centre frequency the gain equals gainDb, e.g. +4.5 dB; far from it the
            // response returns to unity.
            double amp = Math.Pow(10, gainDb / 40), omega = 2 * Math.PI * frequency / sampleRate, cos = Math.Cos(omega),
                alpha = Math.Sin(omega) / (2 * q);
            return new BiquadFilter(1 + alpha * amp, -2 * cos, 1 - alpha * amp, 1 + alpha / amp, -2 * cos, 1 - alpha / amp);
        }
    }
}
