/*
 * Listens for one spoken command at a time against a phrase list, and reports either the
 * recognized text to the string handlers or "nothing heard" to the parameterless handlers. The
 * constructor checks the bundled native library and model, routes Vosk's native imports to that
 * library, and starts loading the model in the background. SetListening starts a background worker
 * whose loop runs Listen: it waits for the model, builds a grammar-restricted recognizer from the
 * current phrases, and has ListenToSpeech feed winmm microphone buffers into it until listening
 * stops, times out or the object is disposed. StateLock guards the shared flags, and a generation
 * counter stops superseded captures from reporting. Dispose stops the worker and frees the model
 * once no worker uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Advisories;
using Vosk;

namespace App
{
    /// <summary>
    /// Offline command recognizer on the bundled Vosk (Kaldi) speech model. Recognition is restricted to a word list through a recognizer grammar, and audio is read from the microphone through winmm.
    /// </summary>
    public sealed class SpeechRecognizer : IDisposable
    {
        /// <summary>
        /// Audio is captured as 16-bit mono at this rate, so one second is 32000 bytes; the same
        /// value configures the recognizer and turns byte counts into seconds.
        /// </summary>
        public const int SampleRate = 16000;

        // Longest one listening session keeps the microphone open.
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(12);

        // How long capture keeps draining after listening is turned off.
        public static readonly TimeSpan StopGracePeriod = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Guards Generation, Pending, UtteranceInProgress, WorkerRunning, StopRequestedUtc and the
        /// model-release flags, which SetListening, the worker and Dispose all touch from different
        /// threads.
        /// </summary>
        private readonly object StateLock = new object();

        private readonly string InputDevice;
        private readonly Func<IReadOnlyList<string>> GetPhrases;

        // Loading the model would block for seconds, so it starts right away on a background
        // task; the recognition loop waits for it.
        private readonly Task<Model> ModelTask;

        /// <summary>
        /// The worker thread that runs RunLoop; a new one is created whenever listening is turned
        /// on while no worker is running.
        /// </summary>
        private Thread Worker;
        /// <summary>
        /// Read without the lock by the capture loop in ListenToSpeech on every pass, hence
        /// volatile; false once listening has been turned off.
        /// </summary>
        private volatile bool ActiveFlag;
        private volatile bool Disposed;
        /// <summary>
        /// True only while ListenToSpeech is capturing; a start request arriving then joins the
        /// running capture instead of queuing another one.
        /// </summary>
        private bool UtteranceInProgress;
        /// <summary>
        /// Set when listening is requested while the worker is running but not capturing, so
        /// RunLoop runs Listen again instead of exiting.
        /// </summary>
        private bool Pending;
        private bool WorkerRunning;
        private bool ModelReleased;
        private bool ModelDisposeQueued;
        /// <summary>
        /// Moment listening was turned off; the capture loop ends once StopGracePeriod has passed
        /// since it.
        /// </summary>
        private DateTime StopRequestedUtc;
        /// <summary>
        /// Bumped by each start request. Listen records it and reports a result only if it is
        /// unchanged, so a capture superseded by a newer request stays silent.
        /// </summary>
        private int Generation;
        private Action<string> CommandRecognized;
        private Action NothingHeard;
        /// <summary>
        /// Keeps ReportStatus to one callback per recognizer, whichever failure comes first.
        /// </summary>
        private bool StatusReported;

        public Action<string> StatusCallback;

        public Action<string> Log { get; set; }

        private static int ResolverInstalled;

        /// <summary>
        /// Throws InvalidOperationException with the CheckAvailability message when the speech
        /// files are not in place, so an instance exists only when the library and model payload
        /// were found.
        /// </summary>
        public SpeechRecognizer(string inputDevice, Func<IReadOnlyList<string>> phrases)
        {
            string problem = CheckAvailability();
            if (problem != null)
            {
                throw new InvalidOperationException(problem);
            }
            InputDevice = inputDevice;
            GetPhrases = phrases;
            InstallLibraryResolver();
            // Vosk's own logging is turned down before the model loads; a load failure stays in
            // the task and is reported later by Listen rather than here.
            ModelTask = Task.Run(delegate { Vosk.Vosk.SetLogLevel(-1); return new Model(ModelFolder); });
        }

        private static string ModelFolder => Path.Combine(AppHost.Folders.Speech, StringTable.ModelFolderName());
        private static string Library => Path.Combine(AppHost.Folders.Speech, StringTable.OpenSourceSpeechLibrary());

        /// <summary>Explains what the speech files on disk are missing, or null when all is in place.</summary>
        public static string CheckAvailability() =>
            !File.Exists(Library) ? StringTable.SpeechLibraryMissing()
            : Directory.Exists(Path.Combine(ModelFolder, StringTable.ModelPayload())) ? null
            : StringTable.OldModelLayout();

        /// <summary>
        /// SetDllImportResolver may be set only once per assembly and throws on a second call, so
        /// the exchange makes the first constructor in the process install it and every later one
        /// return.
        /// </summary>
        private static void InstallLibraryResolver()
        {
            if (Interlocked.Exchange(ref ResolverInstalled, 1) != 0)
            {
                return;
            }
            NativeLibrary.SetDllImportResolver(typeof(Model).Assembly, delegate (string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
            {
                // Load the bundled build of the speech library; anything else keeps the default load behaviour.
                return name.Contains(StringTable.VoskLibraryName(), StringComparison.OrdinalIgnoreCase) && File.Exists(Library)
                    ? NativeLibrary.Load(Library) : IntPtr.Zero;
            });
        }

        /// <summary>
        /// Adds a string handler without a lock: the delegate is combined and swapped in only if
        /// the field still holds the value that was read; otherwise the loop retries against the
        /// newer value, so concurrent adds and removes are not lost.
        /// </summary>
        public void AddCompletedHandler(Action<string> handler)
        {
            Action<string> seen = CommandRecognized;
            Action<string> before;
            do
            {
                before = seen;
                seen = Interlocked.CompareExchange(ref CommandRecognized, (Action<string>)Delegate.Combine(before, handler), before);
            }
            while (seen != before);
        }

        /// <summary>
        /// Same retry loop as the add, removing the handler from the string handlers.
        /// </summary>
        public void RemoveCompletedHandler(Action<string> handler)
        {
            Action<string> seen = CommandRecognized;
            Action<string> before;
            do
            {
                before = seen;
                seen = Interlocked.CompareExchange(ref CommandRecognized, (Action<string>)Delegate.Remove(before, handler), before);
            }
            while (seen != before);
        }

        /// <summary>
        /// Parameterless overload: adds to the handlers raised when nothing usable was heard, with
        /// the same compare-and-retry loop.
        /// </summary>
        public void AddCompletedHandler(Action handler)
        {
            Action seen = NothingHeard;
            Action before;
            do
            {
                before = seen;
                seen = Interlocked.CompareExchange(ref NothingHeard, (Action)Delegate.Combine(before, handler), before);
            }
            while (seen != before);
        }

        /// <summary>
        /// Removes a parameterless "nothing heard" handler using the same compare-and-retry loop.
        /// </summary>
        public void RemoveCompletedHandler(Action handler)
        {
            Action seen = NothingHeard;
            Action before;
            do
            {
                before = seen;
                seen = Interlocked.CompareExchange(ref NothingHeard, (Action)Delegate.Remove(before, handler), before);
            }
            while (seen != before);
        }

        /// <summary>Names of the input devices this machine can record from.</summary>
        public static List<string> GetInputDeviceNames()
        {
            // Positions in this list follow the device IDs winmm reports, except that a device
            // whose capabilities query fails or whose name is empty is left out.
            List<string> devices = new List<string>();
            try
            {
                // Any exception from the native calls ends enumeration and returns the names
                // gathered so far, possibly none.
                int count = WaveInGetNumDevs();
                for (int i = 0; i < count; i++)
                {
                    WaveInDeviceCaps caps = new WaveInDeviceCaps();
                    if (WaveInGetDevCaps((IntPtr)i, ref caps, Marshal.SizeOf<WaveInDeviceCaps>()) == 0)
                    {
                        string name = caps.ProductName;
                        if (name != null && name.Length > 0)
                        {
                            devices.Add(name);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return devices;
        }

        /// <summary>Index of the device that <paramref name="requested"/> names, or -1 for the system default.</summary>
        public static int IndexOfMatch(string requested, IReadOnlyList<string> devices)
        {
            // Null, empty or blank means the system default device.
            if (string.IsNullOrWhiteSpace(requested))
            {
                return -1;
            }
            // Windows truncates the name reported for a device, so accept a prefix in either direction.
            for (int i = 0; i < devices.Count; i++)
            {
                // The first device that passes any test wins. For example, requested "Microphone
                // (USB Audio Device)" matches a device reported as "Microphone (USB Audio" because
                // the request starts with that name.
                if (devices[i].Equals(requested, StringComparison.OrdinalIgnoreCase)
                    || requested.StartsWith(devices[i], StringComparison.OrdinalIgnoreCase)
                    || devices[i].StartsWith(requested, StringComparison.OrdinalIgnoreCase)
                    || devices[i].Contains(requested, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Native waveIn functions of winmm; each returns 0 on success.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")] private static extern int WaveInGetNumDevs();
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] private static extern int WaveInGetDevCaps(IntPtr deviceId, ref WaveInDeviceCaps capabilities, int size);
        [DllImport("winmm.dll", EntryPoint = "waveInOpen")] private static extern int WaveInOpen(out IntPtr handle, IntPtr deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")] private static extern int WaveInPrepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")] private static extern int WaveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")] private static extern int WaveInAddBuffer(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll", EntryPoint = "waveInStart")] private static extern int WaveInStart(IntPtr handle);
        [DllImport("winmm.dll", EntryPoint = "waveInReset")] private static extern int WaveInReset(IntPtr handle);
        [DllImport("winmm.dll", EntryPoint = "waveInClose")] private static extern int WaveInClose(IntPtr handle);

        /// <summary>Turns listening on or off. Turning it off lets capture drain for <see cref="StopGracePeriod"/> before the microphone closes.</summary>
        public void SetListening(bool value)
        {
            // Holding StateLock makes the check of WorkerRunning and the start of a new worker one
            // step, so two calls cannot start two workers.
            lock (StateLock)
            {
                if (Disposed)
                {
                    return;
                }
                if (!value)
                {
                    // The stop time is taken only when going from on to off, so repeated off calls
                    // do not push the end of capture further out.
                    if (ActiveFlag)
                    {
                        StopRequestedUtc = DateTime.UtcNow;
                        ActiveFlag = false;
                    }
                    return;
                }
                // Setting this again during the grace period keeps the running capture going,
                // since its stop test needs it to be false.
                ActiveFlag = true;
                if (WorkerRunning)
                {
                    // A capture is already running and will serve this request.
                    if (UtteranceInProgress)
                    {
                        return;
                    }
                    // Not capturing right now: the reader re-checks for this before it exits, so it cannot be missed.
                    Generation++;
                    Pending = true;
                    return;
                }
                // No worker is running: a fresh generation and a new background thread start
                // listening.
                Generation++;
                Pending = false;
                WorkerRunning = true;
                Worker = new Thread(RunLoop);
                Worker.IsBackground = true;
                Worker.Name = StringTable.VoskRecognitionLoopThread();
                Worker.Start();
            }
        }

        // Reports a status once per recognizer.
        private void ReportStatus(string status)
        {
            // Only called from the worker's Listen, so the flag is not locked; a throwing status
            // callback is swallowed so it cannot end the listening loop.
            if (StatusReported)
            {
                return;
            }
            StatusReported = true;
            try
            {
                StatusCallback?.Invoke(status);
            }
            catch (Exception)
            {
            }
        }

        private void RunLoop()
        {
            // Set only when a queued request is found after listening was already turned off, so
            // the exit is reported as "nothing heard".
            bool nothingHeard = false;
            try
            {
                while (true)
                {
                    // One Listen serves one utterance; the lock after it decides whether a request
                    // arrived meanwhile that needs another pass.
                    Listen();
                    lock (StateLock)
                    {
                        // Disposal, or no request since the last capture began, ends the worker.
                        if (Disposed || !Pending)
                        {
                            break;
                        }
                        Pending = false;
                        if (!ActiveFlag)
                        {
                            nothingHeard = true;
                            break;
                        }
                    }
                }
            }
            finally
            {
                // The flags are reset even when Listen throws, so the next SetListening(true)
                // starts a new worker instead of waiting on a dead one.
                lock (StateLock)
                {
                    UtteranceInProgress = false;
                    Pending = false;
                    WorkerRunning = false;
                    if (Disposed)
                    {
                        // Disposal that happened while the worker was busy left the model in
                        // place; it is freed here now that WorkerRunning is false.
                        ReleaseModelWhenIdle();
                    }
                }
            }
            // NothingHeard is raised outside the lock and once this worker is done, so handlers
            // may call back into SetListening without deadlocking, and turning listening on starts
            // a new worker.
            if (nothingHeard && !Disposed)
            {
                Action handler = NothingHeard;
                handler?.Invoke();
            }
        }

        // Listens for one utterance against a recognizer restricted to the current word list, and
        // reports the command it matches on the calling thread.
        private void Listen()
        {
            int generation;
            string text = null;
            double audioSeconds = 0;
            // Starts from the same fallback text used for "heard" below, so the JSON parse after a
            // failure works on it rather than on null.
            string rawResult = StringTable.GetText33();
            lock (StateLock)
            {
                generation = Generation;
            }

            bool StillWanted()
            {
                lock (StateLock)
                {
                    // False once disposed, once a newer start request bumped Generation, or while
                    // a further request is queued, so only the latest wanted capture raises
                    // handlers.
                    return !Disposed && generation == Generation && !Pending;
                }
            }

            bool modelReady = false;
            try
            {
                try
                {
                    // A faulted load is not waited on. If it faults during the 8-second wait, Wait
                    // throws AggregateException, which is caught; the IsFaulted check below then
                    // reports it.
                    modelReady = ModelTask.IsFaulted || ModelTask.Wait(TimeSpan.FromSeconds(8));
                }
                catch (AggregateException)
                {
                }
                // Still loading after 8 seconds: this attempt ends as "nothing heard" and a later
                // SetListening(true) tries again.
                if (!modelReady && !ModelTask.IsFaulted)
                {
                    Log?.Invoke(StringTable.VoskModelStillLoadingRetry());
                    if (StillWanted())
                    {
                        NothingHeard?.Invoke();
                    }
                    return;
                }
                if (ModelTask.IsFaulted)
                {
                    ReportStatus(StringTable.DebugStateModelFailed());
                    Log?.Invoke(StringTable.VoskModelLoadFailedBanner() + ModelTask.Exception?.GetBaseException().Message + StringTable.GetText54());
                    if (StillWanted())
                    {
                        NothingHeard?.Invoke();
                    }
                    return;
                }
                if (Disposed)
                {
                    return;
                }
                // The grammar is rebuilt from the phrase provider on every utterance, so phrase
                // changes apply from the next one.
                string grammar = ChecklistText.SerializeAnswers(GetPhrases().ToList());
                VoskRecognizer recognizer;
                try
                {
                    // A rejected grammar or recognizer failure is logged and reported like a
                    // failed model, and ends this attempt as "nothing heard".
                    recognizer = new VoskRecognizer(ModelTask.Result, SampleRate, grammar);
                }
                catch (Exception grammarProblem)
                {
                    Log?.Invoke(StringTable.VoskGrammarProblemBanner() + grammarProblem.GetType().Name + StringTable.GetText18() + grammarProblem.Message + StringTable.GetText54());
                    ReportStatus(StringTable.DebugStateModelFailed());
                    if (StillWanted())
                    {
                        NothingHeard?.Invoke();
                    }
                    return;
                }
                try
                {
                    recognizer.SetWords(true);
                    lock (StateLock)
                    {
                        // Requests that arrived while the model loaded or the recognizer was built
                        // are absorbed here: this capture adopts their generation and clears
                        // Pending, so they do not cause a second pass in RunLoop.
                        generation = Generation;
                        Pending = false;
                        UtteranceInProgress = true;
                    }
                    try
                    {
                        audioSeconds = ListenToSpeech(recognizer);
                    }
                    finally
                    {
                        lock (StateLock)
                        {
                            // Cleared in a finally so a capture failure cannot leave later start
                            // requests believing a capture is running.
                            UtteranceInProgress = false;
                        }
                    }
                    // The final result is taken after capture ends so the last words fed in are
                    // included.
                    rawResult = recognizer.FinalResult();
                    text = ChecklistText.ParseAnswerJson(rawResult, audioSeconds);
                }
                finally
                {
                    if (recognizer != null)
                    {
                        recognizer.Dispose();
                    }
                }
            }
            catch (Exception problem)
            {
                // Any failure from the recognizer or the microphone, including the IOException
                // when no device opens, ends here as "nothing heard" after a one-time status
                // report.
                Log?.Invoke(StringTable.VoskListenProblemBanner() + problem.GetType().Name + StringTable.GetText18() + problem.Message + StringTable.GetText54());
                ReportStatus(StringTable.DebugStateListenFailed());
                if (StillWanted())
                {
                    NothingHeard?.Invoke();
                }
                return;
            }
            // The "heard" text only feeds the log line and the short-burst test below; a missing
            // field or unparsable JSON leaves the fallback value.
            string heard = StringTable.GetText33();
            try
            {
                using JsonDocument result = JsonDocument.Parse(rawResult);
                if (!result.RootElement.TryGetProperty(StringTable.HeardJsonField(), out JsonElement phrase))
                {
                    heard = StringTable.GetText33();
                }
                else
                {
                    heard = phrase.GetString() ?? StringTable.GetText33();
                }
            }
            catch (Exception)
            {
            }
            Log?.Invoke(StringTable.HeardPrefix() + heard + StringTable.HeardSeconds() + audioSeconds.ToString(StringTable.SecondsFormat()) + StringTable.HeardForMatch() + (text == null ? StringTable.NoMatch() : StringTable.GetText33()));
            if (StillWanted())
            {
                // Under 0.6 seconds is fewer than 19200 bytes of audio; such a burst with no text
                // and no match counts as nothing heard.
                if (text == null && heard.Length == 0 && audioSeconds < 0.6)
                {
                    // Only a brief burst came in and nothing matched.
                    NothingHeard?.Invoke();
                    return;
                }
                Action<string> handler = CommandRecognized;
                if (handler != null)
                {
                    // Called on the worker thread and outside the lock; text is null when nothing
                    // matched but the capture was not treated as a short burst.
                    handler(text);
                }
            }
        }

        // Opens the chosen input device, falling back to the system default, and feeds its audio to
        // the recognizer until listening has been off for StopGracePeriod, IdleTimeout has passed,
        // or the recognizer is disposed. Returns how many seconds of audio reached the recognizer.
        // The wave buffers are unmanaged and always unprepared and freed.
        private double ListenToSpeech(VoskRecognizer recognizer)
        {
            // 16-bit mono PCM (format tag 1) at SampleRate: 2 bytes per sample and per frame,
            // 32000 bytes per second.
            WaveFormat format = new WaveFormat();
            format.FormatTag = 1;
            format.Channels = 1;
            format.SamplesPerSec = SampleRate;
            format.AvgBytesPerSec = SampleRate * 2;
            format.BlockAlign = 2;
            format.BitsPerSample = 16;
            // The matched index is passed as the device ID; -1 selects the system's default mapped
            // device.
            int chosen = IndexOfMatch(InputDevice, GetInputDeviceNames());
            int opened = WaveInOpen(out IntPtr inputHandle, (IntPtr)chosen, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            // When the chosen device fails to open, the default device is tried once; an error is
            // thrown only if that fails too, or if the default was already the first attempt.
            if (opened != 0 && (chosen < 0 || WaveInOpen(out inputHandle, (IntPtr)(-1), ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0))
            {
                throw new IOException(StringTable.VoskCantOpenMicrophone());
            }
            int headerSize = Marshal.SizeOf<WaveHeader>();
            // Eight buffers of 3200 bytes, each 100 ms of audio, so 800 ms can wait in the device
            // queue between polls.
            nint[] buffers = new nint[WaveBufferCount];
            nint[] headers = new nint[WaveBufferCount];
            byte[] chunk = new byte[WaveChunkBytes];
            long total = 0;
            DateTime openedAt = DateTime.UtcNow;

            // Copies one filled chunk into the recognizer.
            void ReceiveChunk(int index)
            {
                // Reads BytesRecorded, the int after the data pointer and buffer length. It is
                // capped at the buffer size and rounded down to an even count so only whole 16-bit
                // samples reach the recognizer.
                int validBytes = Math.Min(Marshal.ReadInt32(headers[index], IntPtr.Size + 4), WaveChunkBytes) & ~1;
                if (validBytes <= 0)
                {
                    return;
                }
                Marshal.Copy(buffers[index], chunk, 0, validBytes);
                recognizer.AcceptWaveform(chunk, validBytes);
                // Total bytes fed to the recognizer; the return value divides it by 32000, so
                // 48000 bytes gives 1.5 seconds.
                total = total + validBytes;
            }

            bool TakeChunk(int index)
            {
                const int Done = 0x00000001;
                // Reads the Flags field, which follows Data, BufferLength, BytesRecorded and the
                // pointer-sized UserData, and tests the bit that marks a buffer the device has
                // filled.
                return (Marshal.ReadInt32(headers[index], IntPtr.Size + 8 + IntPtr.Size) & Done) != 0;
            }

            try
            {
                for (int i = 0; i < WaveBufferCount; i++)
                {
                    // Unmanaged memory stays at a fixed address while the device writes into it,
                    // which a managed array would not guarantee.
                    buffers[i] = Marshal.AllocHGlobal(WaveChunkBytes);
                    headers[i] = Marshal.AllocHGlobal(headerSize);
                    WaveHeader header = default(WaveHeader);
                    header.Data = buffers[i];
                    header.BufferLength = WaveChunkBytes;
                    Marshal.StructureToPtr(header, headers[i], false);
                    WaveInPrepareHeader(inputHandle, headers[i], headerSize);
                    WaveInAddBuffer(inputHandle, headers[i], headerSize);
                }
                WaveInStart(inputHandle);
                int index = 0;
                while (true)
                {
                    // Decided before draining, so every chunk already returned when the decision
                    // is made still reaches the recognizer. Dispose sets StopRequestedUtc to its
                    // minimum, so the grace test passes at once.
                    bool finish = !ActiveFlag && DateTime.UtcNow - StopRequestedUtc >= StopGracePeriod || DateTime.UtcNow - openedAt >= IdleTimeout || Disposed;
                    // Each chunk still waiting reaches the recognizer in order before the loop may end.
                    while (TakeChunk(index))
                    {
                        ReceiveChunk(index);
                        // BytesRecorded is zeroed before the buffer is queued again, so a stale
                        // count is never read for it.
                        Marshal.WriteInt32(headers[index], IntPtr.Size + 4, 0);
                        WaveInAddBuffer(inputHandle, headers[index], headerSize);
                        // Buffers come back in the order they were queued, so the index walks the
                        // ring in that order.
                        index = (index + 1) % WaveBufferCount;
                    }
                    if (finish)
                    {
                        break;
                    }
                    // Polls every 10 ms, well within the 800 ms the queued buffers can hold.
                    Thread.Sleep(10);
                }
                // Stop capture and pass on whatever the device had already returned.
                WaveInReset(inputHandle);
                for (int i = 0; i < WaveBufferCount; i++)
                {
                    // Starts at the next expected slot so the remaining chunks reach the
                    // recognizer in recording order.
                    int slot = (index + i) % WaveBufferCount;
                    if (TakeChunk(slot))
                    {
                        ReceiveChunk(slot);
                    }
                }
            }
            finally
            {
                try
                {
                    // Repeated here so the device has returned all buffers before they are
                    // unprepared and freed, including when the loop above threw.
                    WaveInReset(inputHandle);
                }
                catch (Exception)
                {
                }
                for (int i = 0; i < WaveBufferCount; i++)
                {
                    // A slot stays zero if allocation failed part way, so only allocated memory is
                    // unprepared and freed.
                    if (headers[i] != IntPtr.Zero)
                    {
                        try
                        {
                            WaveInUnprepareHeader(inputHandle, headers[i], headerSize);
                        }
                        catch (Exception)
                        {
                        }
                        Marshal.FreeHGlobal(headers[i]);
                    }
                    if (buffers[i] != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffers[i]);
                    }
                }
                WaveInClose(inputHandle);
            }
            // Bytes divided by 2 per sample and by SampleRate gives seconds; for example 32000
            // bytes is 1.0.
            return total / (SampleRate * 2d);
        }

        private const int WaveBufferCount = 8;
        private const int WaveChunkBytes = 3200;

        private void ReleaseModel()
        {
            // Only a model that actually loaded is disposed, and only once.
            if (ModelReleased || ModelTask.Status != TaskStatus.RanToCompletion)
            {
                return;
            }
            ModelReleased = true;
            try
            {
                ModelTask.Result.Dispose();
            }
            catch (Exception)
            {
            }
        }

        // Frees the model once no reader uses it, waiting for a load still in progress.
        private void ReleaseModelWhenIdle()
        {
            // Callers hold StateLock. While a worker runs it may still use the model, so its own
            // exit calls this again.
            if (ModelReleased || WorkerRunning)
            {
                return;
            }
            if (ModelTask.IsCompleted)
            {
                ReleaseModel();
                return;
            }
            if (ModelDisposeQueued)
            {
                return;
            }
            ModelDisposeQueued = true;
            // The model is still loading: one continuation is queued to free it when the load
            // finishes, whatever thread is running then.
            ModelTask.ContinueWith(OnModelLoadedAfterDispose, TaskScheduler.Default);
        }

        private void OnModelLoadedAfterDispose(Task<Model> task)
        {
            lock (StateLock)
            {
                // A worker that started before the load finished will free the model itself on
                // exit.
                if (!WorkerRunning)
                {
                    ReleaseModel();
                }
            }
        }

        public void Dispose()
        {
            Thread worker;
            lock (StateLock)
            {
                // Disposed and the cleared flags under the lock make the worker's next checks end
                // its capture and its loop.
                Disposed = true;
                ActiveFlag = false;
                Pending = false;
                StopRequestedUtc = DateTime.MinValue;
                worker = Worker;
            }
            try
            {
                // Waits up to 2 seconds for the worker; if it is still running, its finally block
                // frees the model instead.
                worker?.Join(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
            }
            lock (StateLock)
            {
                ReleaseModelWhenIdle();
            }
        }

        /// <summary>
        /// Laid out like Win32 WAVEFORMATEX; ExtraSize stays 0 for plain PCM.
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
        /// Laid out like Win32 WAVEHDR; the offsets read in ReceiveChunk and TakeChunk depend on
        /// this field order and on pointer size.
        /// </summary>
        private struct WaveHeader
        {
            public nint Data;
            public int BufferLength;
            public int BytesRecorded;
            public nint UserData;
            public int Flags;
            public int Loops;
            public nint Next;
            public nint Reserved;
        }

        /// <summary>
        /// Laid out like Win32 WAVEINCAPSW, whose product name holds at most 32 characters, which
        /// is why reported names can be cut short.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInDeviceCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string ProductName;
            public uint Formats;
            public ushort ChannelCount;
            public ushort Reserved;
        }
    }
}
