/*
 * Runs the voice pieces against the test audio and speech layers: the recognizer's availability
 * check, push-to-talk sessions and their completion reports, microphone naming, the cabin sound
 * player's error logging, and the voice controller's start-up. Tests that need speech files call
 * SpeechFolders, which repoints the shared AppHost.Folders; tests that need a microphone set
 * process-wide environment variables and clear them afterwards. All of this is shared process
 * state, so the class sits in the "program folders" collection, which xUnit runs apart from the
 * other collections.
 */
using App;
using App.Efb;
using App.Text;
using Xunit;

/// <summary>The microphone and speaker run on the audio device stand-in, the recognizer on the speech engine stand-in.</summary>
[Collection("program folders")]
public class VoiceTests
{
    /// <summary>
    /// Points AppHost.Folders at a new temporary root and creates the model folder and an empty
    /// library file under its speech folder. It returns the root so the caller can delete it.
    /// </summary>
    static string SpeechFolders()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        AppHost.Folders = new FolderLayout(root);
        Directory.CreateDirectory(Path.Combine(AppHost.Folders.Speech, StringTable.ModelFolderName(), StringTable.ModelPayload()));
        File.WriteAllText(Path.Combine(AppHost.Folders.Speech, StringTable.OpenSourceSpeechLibrary()), "");
        return root;
    }

    [Fact]
    public void WithoutTheSpeechFilesThereIsNoRecognizerAndTheReasonIsGiven()
    {
        // A new random folder holds no speech files, so the check and the constructor both give
        // the missing-library message.
        AppHost.Folders = new FolderLayout(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        Assert.Equal(StringTable.SpeechLibraryMissing(), SpeechRecognizer.CheckAvailability());
        var problem = Assert.Throws<InvalidOperationException>(() => new SpeechRecognizer("", () => ["gear up"]));
        Assert.Equal(StringTable.SpeechLibraryMissing(), problem.Message);
    }

    [Fact]
    public void PushToTalkListensOnTheMicrophoneAndReportsWhatWasHeard()
    {
        string root = SpeechFolders();
        string input = Path.Combine(root, "mic.raw");
        // This writes 64000 samples of 16 bits, 128000 bytes, alternating between +8000 and -8000:
        // a loud signal for the whole file.
        File.WriteAllBytes(input, Enumerable.Range(0, 64000).SelectMany(i => BitConverter.GetBytes((short)(i % 2 == 0 ? 8000 : -8000))).ToArray());
        // The variable is process-wide, so it is cleared again once the recognizer is disposed.
        Environment.SetEnvironmentVariable("WINMM_INPUT", input);
        Assert.Equal(["Stand-in microphone"], SpeechRecognizer.GetInputDeviceNames());
        var log = new List<string>();
        var orders = new List<string?>();
        int nothing = 0;
        using (var recognizer = new SpeechRecognizer("stand-in", () => ["gear up", "flaps one"]) { Log = log.Add })
        {
            var done = new ManualResetEventSlim();
            // One handler receives the heard order and the other receives a nothing-heard report;
            // both set the same event, so the wait ends on either outcome.
            recognizer.AddCompletedHandler(order => { orders.Add(order); done.Set(); });
            recognizer.AddCompletedHandler(() => { nothing++; done.Set(); });
            recognizer.SetListening(true);
            Thread.Sleep(1200);
            recognizer.SetListening(false);
            // The report can come after release, from another thread, so the test waits for it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        }
        Environment.SetEnvironmentVariable("WINMM_INPUT", null);
        // The stand-in engine takes loud audio for the grammar's first phrase.
        Assert.Equal("gear up", Assert.Single(orders));
        // A count of zero shows that only the order handler ran for this session.
        Assert.Equal(0, nothing);
        Assert.Contains(log, line => line.StartsWith(StringTable.HeardPrefix()));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ListeningTurnedBackOnWhenNothingWasHeardListensAgain()
    {
        string root = SpeechFolders();
        int nothing = 0;
        var second = new ManualResetEventSlim();
        var third = new ManualResetEventSlim();
        using (var recognizer = new SpeechRecognizer("stand-in", () => ["gear up"]))
        {
            // Report 1 comes from the test's own press and release. Report 2 comes from the quick
            // press and release inside the handler, and that handler turns listening on. The
            // test's second release then ends that session with report 3.
            recognizer.AddCompletedHandler(() =>
            {
                // The first report comes from the session itself: a quick press and release then
                // ends the worker with a second report, whose handler turns listening back on.
                if (++nothing == 1) { recognizer.SetListening(true); recognizer.SetListening(false); }
                else if (nothing == 2) { recognizer.SetListening(true); second.Set(); }
                else third.Set();
            });
            recognizer.SetListening(true);
            Thread.Sleep(100);
            recognizer.SetListening(false);
            Assert.True(second.Wait(TimeSpan.FromSeconds(10)));
            Thread.Sleep(100);
            recognizer.SetListening(false);
            Assert.True(third.Wait(TimeSpan.FromSeconds(10)));
        }
        Directory.Delete(root, true);
    }

    [Fact]
    public void MicrophonesSharingANameStayAtTheirDeviceIds()
    {
        Environment.SetEnvironmentVariable("WINMM_MICROPHONES", "Headset microphone;Headset microphone;USB microphone");
        var names = SpeechRecognizer.GetInputDeviceNames();
        Environment.SetEnvironmentVariable("WINMM_MICROPHONES", null);
        Assert.Equal(["Headset microphone", "Headset microphone", "USB microphone"], names);
        // The first two names are the same, so the match is looked up by position in the list: the
        // USB microphone is at index 2.
        Assert.Equal(2, SpeechRecognizer.IndexOfMatch("USB microphone", names));
    }

    [Fact]
    public void CabinSoundsThatCannotBeReadAreLoggedAndTheLanesStop()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // Three bytes are not a readable wave file, so playing this preset logs a read error.
        File.WriteAllBytes(Path.Combine(dir, "chime" + StringTable.WaveFilePattern()), [1, 2, 3]);
        var log = new List<string>();
        var player = new WaveOutPlayer(dir, line => { lock (log) log.Add(line); });
        player.Play(CrewPaxAudio.Channel.Fx, "missing.wav");
        player.PlayRandomPreset(CrewPaxAudio.Channel.Cabin, "chime");
        // The player logs from other threads, so the test polls for up to about two seconds (100 ×
        // 20 ms) under the lock.
        for (int i = 0; i < 100 && log.Count < 2; i++) Thread.Sleep(20);
        player.StopAll();
        player.Dispose();
        lock (log)
        {
            Assert.Contains(StringTable.ClipMissing() + "missing.wav", log);
            Assert.Contains(log, line => line.StartsWith(StringTable.IH() + "chime" + StringTable.WaveFilePattern() + StringTable.NK()));
        }
        Assert.Equal(["Stand-in speakers"], PeerList.OutputDevices());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void VoiceControlStartsTheRecognizerOnlyWhenTheSpeechFilesAreThere()
    {
        Settings settings = new() { VoiceCommands = true, Enabled = true };
        var log = new List<string>();
        // Each call builds a new controller from the same settings, so the two cases differ only
        // in the speech folders that exist.
        CrewController Crew() => new(settings, new SilentBridge(), null!, new RoutingClient(_ => { }), log.Add);
        AppHost.Folders = new FolderLayout(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        var without = Crew();
        using (new VoiceController(settings, without, log.Add))
            Assert.False(without.ReplyPending);
        // The log line is the controller's prefix followed by the check's missing-library message.
        Assert.Contains(StringTable.Ii() + StringTable.SpeechLibraryMissing(), log);
        string root = SpeechFolders();
        var with = Crew();
        using (new VoiceController(settings, with, log.Add))
        {
            Assert.True(with.ReplyPending);
            Assert.NotNull(with.CaptureBinding);
        }
        Assert.Contains(StringTable.Ij(), log);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// This bridge reports that it is not connected but accepts every code.
    /// </summary>
    sealed class SilentBridge : IBridge
    {
        public bool SendCommand(string code) => true;
        public bool Connected => false;
        public string Status => "";
    }
}

