/*
 * Holds the application's user preferences as one mutable object that System.Text.Json writes to
 * and reads from a single file. Load reads that file with short retries, normalizes a couple of
 * values, and handles three failure cases: a missing file is seeded with defaults, a corrupt file
 * is copied aside, and an unreadable file sets static flags so later Save calls leave it alone.
 * Save serializes under a process-wide lock, writes and flushes a temp file, then renames it over
 * the target. Computed properties parse several string settings into enums when read, and a
 * what's-new gate compares SettingsChangesSeen with the revisions in a static note list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ZalmeVex.Core;
using App.Text;

namespace App
{
    /// <summary>
    /// Every public instance property with a setter round-trips through JSON. A property missing
    /// from the file keeps the initializer value shown here, because deserialization only assigns
    /// the properties it finds.
    /// </summary>
    public sealed class Settings
    {
        public int Port { get; set; } = 18787;

        public string UpdateUrl { get; set; } = StringTable.GetText33();

        public string CommunityFolder { get; set; } = StringTable.GetText33();
        public string LastCommunityFound { get; set; } = StringTable.GetText33();

        public bool RecordFlights { get; set; } = true;

        public string SimBrief { get; set; } = StringTable.GetText33();

        public bool CopilotFlows { get; set; } = true;

        public bool TutorialMode { get; set; } = false;

        public bool FoStartsEngines { get; set; } = true;

        public bool FoHandlesApu { get; set; } = true;

        public bool FoRetractsFlaps { get; set; } = false;

        public bool FirstFlightOfDay { get; set; } = true;

        public bool CruiseCheck { get; set; } = true;

        /// <summary>
        /// Stored as text, not as an enum, and parsed when read by StepMode below. StepSource is
        /// parsed the same way by StepSourceMode.
        /// </summary>
        public string StepClimbs { get; set; } = StringTable.GetText272();

        public string StepSource { get; set; } = StringTable.GetText865();

        public double NoClimbWithinTodNm { get; set; } = 200d;

        public bool SayIntentions { get; set; } = true;
        public bool VatsimAtis { get; set; } = false;

        public bool SilenceSayIntentionsCabin { get; set; } = true;

        public bool AttendantRunsCabin { get; set; } = true;

        public double TransitionAltitude { get; set; } = 18000d;
        public double TransitionLevel { get; set; } = 18000d;

        /// <summary>
        /// Parsed when read by the PauseAtMode property. Text that matches no enum name makes that
        /// property return Off.
        /// </summary>
        public string PauseAt { get; set; } = StringTable.GetText271();
        public string PauseAtValue { get; set; } = StringTable.GetText33();
        public int PauseAtNm { get; set; } = 100;

        public double MinimumFuelLb { get; set; } = 3000d;

        public bool OffTrackChecks { get; set; } = true;

        public bool PauseOnClimbAbort { get; set; } = false;

        public bool CompressionDrops { get; set; } = true;

        public bool SavePoints { get; set; } = false;
        public string LastVersionRun { get; set; } = StringTable.GetText33();

        public int SavePointMinutes { get; set; } = 10;

        /// <summary>
        /// Holds three names by default. Load checks index 1 and may rewrite it, so code that reads
        /// this must not assume the array always has three entries, since a loaded file can supply
        /// any length or null.
        /// </summary>
        public string[] CrewNames { get; set; } = new[] { StringTable.GetText866(), StringTable.GetText861(), StringTable.GetText867() };

        /// <summary>
        /// Starts empty. A file that contains the property replaces the whole dictionary rather
        /// than merging into this one.
        /// </summary>
        public Dictionary<string, string> Bindings { get; set; } = new();

        public bool Enabled { get; set; } = true;

        public bool VoiceCommands { get; set; } = false;
        public bool AnswerChecklists { get; set; } = false;

        public bool AnswerAllChecklists { get; set; } = false;

        public bool BriefCopilotYourself { get; set; } = false;

        public string Microphone { get; set; } = StringTable.GetText33();

        public bool VoiceCallouts { get; set; } = true;

        public int CrewVolume { get; set; } = 100;

        public int PassengerVolume { get; set; } = 50;

        public string CrewOutput { get; set; } = StringTable.GetText33();

        public string CaptainVoice { get; set; } = StringTable.GetText856();
        public string FirstOfficerVoice { get; set; } = StringTable.GetText857();

        public string AttendantVoice { get; set; } = StringTable.GetText858();

        /// <summary>
        /// Restores each voice that is null, empty or whitespace to the same value its initializer
        /// uses. Load does not call this, so a blank voice read from the file stays blank until a
        /// caller runs it.
        /// </summary>
        public void FillMissingVoices()
        {
            if (string.IsNullOrWhiteSpace(CaptainVoice))
                CaptainVoice = StringTable.GetText856();
            if (string.IsNullOrWhiteSpace(FirstOfficerVoice))
                FirstOfficerVoice = StringTable.GetText857();
            if (string.IsNullOrWhiteSpace(AttendantVoice))
                AttendantVoice = StringTable.GetText858();
        }

        public const string AmericanMale1Voice = "American male 1";
        public const string AmericanMale2Voice = "American male 2";
        public const string AmericanFemale1Voice = "American female 1";

        public int DisplayScale { get; set; } = 100;

        /// <summary>
        /// Load passes the read value through NormalizeSpeed. For example, 1.25 becomes 1.0, while
        /// 1.5 is kept because the pattern compares exact double values.
        /// </summary>
        public double ChecklistSpeed { get; set; } = 1.0;

        // Coerce a saved speed multiplier to one we actually offer in the UI
        // (0.75 / 1 / 1.5 / 2); an out-of-set value is snapped back to 1× on load.
        public static double NormalizeSpeed(double speed) =>
            speed is 0.75 or 1.0 or 1.5 or 2.0
                ? speed
                : 1.0;

        public string AttendantReports { get; set; } = StringTable.GetText568();

        public bool OpenWindow { get; set; } = false;

        public string UpdateWhenSimCloses { get; set; } = StringTable.GetText560();

        public string AttendantMusic { get; set; } = StringTable.GetText565();

        public bool AttendantSeatCalls { get; set; } = true;

        public string CabinEvents { get; set; } = StringTable.GetText46();

        public bool SeriousCabinEvents { get; set; } = true;
        public string CabinAddonLink { get; set; } = StringTable.GetText560();

        public string CabinRunBy { get; set; } = StringTable.GetText560();

        /// <summary>
        /// Has no initializer, so it is null until a caller or the file sets it.
        /// </summary>
        public string? CabinRunByFor { get; set; }

        public bool CabinShades { get; set; } = true;

        public bool CabinLamps { get; set; } = true;

        public bool CabinTables { get; set; } = true;

        public bool CabinNoises { get; set; } = true;

        public bool CabinBeltAnnouncements { get; set; } = true;

        public bool CabinLandingReaction { get; set; } = true;

        public string CabinAddonSounds { get; set; } = StringTable.GetText47();

        public bool CabinSimulation { get; set; } = true;
        public string CabinMeals { get; set; } = StringTable.GetText240();

        public bool CabinLife { get; set; } = true;

        public bool CabinBoardingSounds { get; set; } = true;
        public string CabinStock { get; set; } = StringTable.GetText291();
        public int CabinOrdersEach { get; set; } = 2;

        public string CabinFirstOrder { get; set; } = StringTable.GetText543();
        public string CabinLively { get; set; } = StringTable.GetText543();
        public bool FoExteriorLights { get; set; } = true;

        public bool FoWingLights { get; set; } = true;

        public bool FoTransponder { get; set; } = true;

        public bool FoAutobrake { get; set; } = true;

        public bool FoSigns { get; set; } = true;

        public bool FoAfterLanding { get; set; } = true;

        public bool CallTakeoff { get; set; } = true;
        public bool CallAltitude { get; set; } = true;
        public bool CallApproach { get; set; } = true;

        public bool CallLanding { get; set; } = true;

        public bool CallDeviation { get; set; } = true;

        public bool CallStableApproach { get; set; } = true;

        public string BriefingTakeoff { get; set; } = StringTable.GetText240();

        public string BriefingApproach { get; set; } = StringTable.GetText240();

        public int AttendantVolume { get; set; } = 100;

        public bool HeadsetEffect { get; set; } = true;

        public string Weights { get; set; } = StringTable.GetText555();
        public bool FollowEcl { get; set; } = true;

        public bool OpenChecklists { get; set; } = true;

        public string Theme { get; set; } = StringTable.GetText575();

        public string UiStyle { get; set; } = StringTable.GetText859();

        // The accepted skin names. Anything else falls back to the first one.
        public static readonly string[] validStyles = { StringTable.GetText859(), StringTable.GetText868(), StringTable.GetText869(), StringTable.GetText870(), StringTable.GetText871(), StringTable.GetText872() };

        /// <summary>
        /// Matching is exact and case-sensitive, using the default string equality of Contains. A
        /// name that differs from a valid one only in letter case falls back, just as null does, to
        /// the first entry, which is also UiStyle's default.
        /// </summary>
        public static string ValidateStyle(string? style) =>
            style is not null && validStyles.Contains(style)
                ? style
                : StringTable.GetText859();

        public bool PanelSmall { get; set; } = false;

        public int PanelFullHeight { get; set; } = 0;

        public bool AskedStartWithSim { get; set; } = false;

        public bool WelcomeSeen { get; set; } = false;
        /// <summary>
        /// Load seeds a brand-new file with 1, so a fresh install shows no notes. An older file
        /// that lacks this property reads as 0, which makes every revision-1 note unseen.
        /// </summary>
        public int SettingsChangesSeen { get; set; } = 0;

        /// <summary>
        /// Shows notes only when the welcome has been seen and the counter is still below 1. For
        /// example, with WelcomeSeen true and SettingsChangesSeen 0, all five notes are returned.
        /// With SettingsChangesSeen 1, or with WelcomeSeen false, the result is an empty array.
        /// </summary>
        public IReadOnlyList<ReleaseNote> PendingWhatsNew()
        {
            return WelcomeSeen && SettingsChangesSeen < 1
                ? whatsNewNotes.Where(IsUnseen).ToList()
                : Array.Empty<ReleaseNote>();
        }

        public bool ShowTips { get; set; } = true;

        public string Clock { get; set; } = StringTable.GetText229();

        public bool TabletAccess { get; set; } = false;

        public string TabletCode { get; set; } = StringTable.GetText33();

        /// <summary>
        /// Get-only, so System.Text.Json writes it into the saved file but skips it when loading.
        /// The same holds for StepSourceMode and StepMode. Enum.TryParse also accepts numeric text,
        /// so a string such as "3" parses to that numeric value.
        /// </summary>
        public PauseAtMode PauseAtMode =>
            Enum.TryParse(PauseAt, ignoreCase: true, out PauseAtMode mode)
                ? mode
                : PauseAtMode.Off;

        public ZalmeVex.Core.StepSource StepSourceMode =>
            Enum.TryParse(StepSource, ignoreCase: true, out ZalmeVex.Core.StepSource source)
                ? source
                : ZalmeVex.Core.StepSource.Standard;

        public StepMode StepMode =>
            Enum.TryParse(StepClimbs, ignoreCase: true, out StepMode mode)
                ? mode
                : StepMode.All;

        /// <summary>
        /// Static, so it is shared by every instance. Load sets it, and nothing shown ever clears
        /// it. Once it is true, every Save in the process returns without writing.
        /// </summary>
        public static bool KeepFile { get; private set; }

        // Read with retry so we don't seed defaults over a perfectly good file.
        static string ReadWithRetry(string path)
        {
            // Allows nine retries, so there are ten reads in all with 900 ms of sleeping between
            // them. The tenth IO or access failure escapes the filter and reaches Load's IO
            // handler. Any other exception type propagates at once.
            int attempts = 0;
            while (true)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempts < 9)
                {
                    Thread.Sleep(100); attempts++;
                }
            }
        }

        // Write-then-rename so a crash mid-save can't truncate the file and
        // wipe everything.
        public void Save(string path)
        {
            // The lock is static, so saves from any instance or thread run one at a time. This
            // matters because concurrent saves to the same path would share the one temp file
            // name.
            lock (_saveLock)
            {
                if (KeepFile) return; // kept unreadable one on disk
                // The temp file sits next to the target, so the later move is a rename within the
                // same directory.
                string temp = path + StringTable.GetText586();
                // Writes UTF-8 without a byte-order mark.
                byte[] data = new System.Text.UTF8Encoding(false)
                    .GetBytes(JsonSerializer.Serialize(this, SerializerOptions));

                // Flush to disk before the File.Move below. Without it, a power-off
                // that lands between the move and the disk's write-back cache
                // draining can leave the file as a zero-length shell; the move is
                // in the metadata journal, but the data blocks aren't.
                using (System.IO.FileStream stream = new System.IO.FileStream(
                    temp, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(flushToDisk: true);
                }
                // If the move throws, the exception leaves Save, the lock is still released, and
                // the temp file stays on disk.
                File.Move(temp, path, overwrite: true);
            }
        }

        // Set when the settings file existed but couldn't be read (a sync folder
        // holding it). The next save is skipped so the unreadable file survives.
        public static string? LoadProblem { get; private set; }

        /// <summary>
        /// Only three outcomes return from here: the parsed file, a default object after a JSON or
        /// IO failure, or freshly seeded defaults when no file exists. Other exception types
        /// propagate to the caller.
        /// </summary>
        public static Settings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Reads with default serializer options, so property names must match exactly
                    // in case. A file containing the JSON literal null yields a new default
                    // object.
                    Settings loaded = JsonSerializer.Deserialize<Settings>(ReadWithRetry(path)) ?? new Settings();
                    loaded.ChecklistSpeed = NormalizeSpeed(loaded.ChecklistSpeed);

                    // The pattern guards against a null array and an array shorter than two
                    // entries. When the second name equals one particular table string, it is
                    // replaced with the default second name.
                    if (loaded.CrewNames is { Length: > 1 } && loaded.CrewNames[1] == StringTable.GetText860())
                        loaded.CrewNames[1] = StringTable.GetText861();

                    return loaded;
                }
            }
            catch (JsonException)
            {
                // A genuinely corrupt file. Copy it aside before it's overwritten.
                try { File.Copy(path, path + StringTable.GetText862(), overwrite: true); } catch (Exception) { }
                return new Settings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Present but unreadable: a sync folder holding it, an antivirus
                // lock. Don't mistake it for corruption; keep it untouched.
                LoadProblem = StringTable.GetText863();
                // Makes every later Save a no-op, so the file on disk is never overwritten during
                // this run.
                KeepFile = true;
                return new Settings();
            }

            // Reached only when File.Exists returns false, which includes paths the process cannot
            // check.
            Settings settings = new Settings { SettingsChangesSeen = 1 };
            try
            {
                // Seeds the file directly rather than through Save, so this write skips the save
                // lock and the temp-file rename.
                File.WriteAllText(path, JsonSerializer.Serialize(settings, SerializerOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Don't let a defaults-seeding write failure crash Load. The
                // caller still gets a usable in-memory Settings; the next
                // Save() call can retry.
                LoadProblem = StringTable.GetText864();
            }
            return settings;
        }

        /// <summary>
        /// Used only when writing. Load's deserialize call does not pass these options.
        /// </summary>
        static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { WriteIndented = true };

        static readonly object _saveLock = new object();

        public const int CurrentRevision = 1;

        /// <summary>
        /// A revision number plus three display strings, and only Revision is read by the code
        /// shown.
        /// </summary>
        public sealed record ReleaseNote(
            int Revision,
            string Area,
            string Detail,
            string Section);

        /// <summary>
        /// All five notes carry revision 1, and the first three share the same Section value.
        /// </summary>
        public static readonly ReleaseNote[] whatsNewNotes =
        {
            new(1, StringTable.GetText873(), StringTable.GetText874(), StringTable.GetText875()),
            new(1, StringTable.GetText876(), StringTable.GetText877(), StringTable.GetText875()),
            new(1, StringTable.GetText878(), StringTable.GetText879(), StringTable.GetText875()),
            new(1, StringTable.GetText880(), StringTable.GetText881(), StringTable.GetText882()),
            new(1, StringTable.GetText883(), StringTable.GetText884(), StringTable.GetText885()),
        };

        /// <summary>
        /// The comparison is strict, so a note whose revision equals SettingsChangesSeen counts as
        /// already seen.
        /// </summary>
        bool IsUnseen(ReleaseNote note) => note.Revision > SettingsChangesSeen;
    }
}
