/*
 * Turns per-frame aircraft readings and recognized speech into timed crew callouts, which are
 * appended to Lines for other code to read. ProcessFrame is called once per frame. It tracks
 * engine starts for engines 1 and 2, then edge-detects the parking brake, spoiler and second
 * switch, and checks flight-control travel when WatchingControls is set. It also raises a taxi
 * flap warning, which GetFlapCallout turns into text. Rising edges are found by comparing with the
 * value stored from the previous frame, so every frame should pass through the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

public sealed class CalloutMonitor
{
    public const string SpoilersCallout = @"Spoilers, stab in test";
    public const string ClearRightCallout = @"Clear right.";
    public const string ClearLeftCallout = @"Clear left.";

    /// <summary>
    /// Limits for the values TrackEngine reads as First, Reading and Second. For example, Second
    /// must reach 150 for the extra start line, and above 700 on the ground or 850 airborne it
    /// triggers a limit callout.
    /// </summary>
    public const double MinimumCalloutAltitude = 150;
    public const double AltitudeLimitOnGround = 700;
    public const double AltitudeLimitAirborne = 850;
    public const double ReadingHighThreshold = 60;
    public const double StableLimitHigh = 70;
    public const double StableLimitLow = 8;
    public const double MinLowerBound = 20;
    public const double MinUpperBound = 30;
    public const double MinSpeedWindow = 380;
    public const double UpperBound = 520;
    public const double RateTolerance = 0.6;
    public const double DeltaWindow = 10;
    public const double ToggleThreshold = 0.5;
    public const double ChangeStepLimit = 40;
    public const double RudderThreshold = 0.8;

    /// <summary>
    /// TaxiWarmupDelay is measured from when an engine track opens, and TaxiStartDelay from the
    /// first taxi frame above 3 ground speed. The two cooldowns are how long a stable or a merely
    /// steady reading must hold before a start completes.
    /// </summary>
    public static readonly TimeSpan TaxiWarmupDelay = TimeSpan.FromSeconds(75);
    public static readonly TimeSpan TaxiStartDelay = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan CooldownShort = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan CooldownLong = TimeSpan.FromSeconds(10);
    /// <summary>
    /// These are the six names WatchControls announces, so when the cleared count reaches this
    /// length, every extreme has been seen.
    /// </summary>
    public static readonly string[] ControlNames = new[]
    {
        StringTable.LoadString1807(),
        StringTable.LoadString1808(),
        StringTable.LoadString1809(),
        StringTable.LoadString1810(),
        StringTable.LoadString1811(),
        StringTable.LoadString1812(),
    };

    private readonly List<CalloutMessage> _Lines = new List<CalloutMessage>();
    /// <summary>
    /// Only slots 1 and 2 are used, so the engine number indexes the array directly.
    /// </summary>
    private readonly EngineTrack[] _EngineTracks = new EngineTrack[3];
    private readonly bool[] _EngineDone = new bool[3];
    /// <summary>
    /// Null means the start switch was unavailable last frame. Only a stored false followed by true
    /// counts as a rising edge.
    /// </summary>
    private readonly bool?[] _StartSwitchPrev = new bool?[3];
    private bool? _SecondSwitchPrev;
    private bool? _SpoilerSwitchPrev;
    private TimeSpan? _LastSpoilersCallout;
    private TimeSpan? _TaxiStartTime;
    private bool _TaxiFlapWarning;
    private bool? _ParkingBrakePrev;
    private bool _ParkingBrakeCalled;

    /// <summary>
    /// Nothing in this class removes entries, not even Reset.
    /// </summary>
    public List<CalloutMessage> Lines => _Lines;

    public void ScanSpeech(TimeSpan time, string text, bool recognized)
    {
        // Only letters are kept, lowercased, so punctuation, spacing and case do not affect the
        // match.
        string Key = new string(
            text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

        // All three fragments must appear in the key, in any order. Unrecognized text is ignored
        // even if it matches.
        if (recognized && Key.Contains(StringTable.LoadString1763()) && Key.Contains(StringTable.LoadString1764()) && Key.Contains(StringTable.LoadString1765()))
        {
            AnnounceSpoilers(time);
        }
    }

    private void AnnounceSpoilers(TimeSpan time)
    {
        // Any spoilers line within two minutes of the last accepted one is dropped, from speech or
        // from the switch. For example, calls at 10:00 and 11:30 give one line, and a third at
        // 12:05 gives another.
        if (_LastSpoilersCallout is { } Last && time - Last < TimeSpan.FromMinutes(2))
        {
            return;
        }

        _LastSpoilersCallout = time;
        Lines.Add(new CalloutMessage(time, Speaker.FirstOfficer, StringTable.LoadString1766(), StringTable.LoadString1767()));
    }

    /// <summary>
    /// Filled by callers. A listed engine's start line is spoken by the first officer, and the
    /// index is removed when that start completes.
    /// </summary>
    public HashSet<int> StartedByFo { get; } = new HashSet<int>();
    private readonly HashSet<string> _ControlsClear = new HashSet<string>();
    private readonly HashSet<string> _ControlsFixed = new HashSet<string>();

    public bool ControlsChecked { get; private set; }

    // What still has to be moved; once every control has been seen, the closing line.
    public IEnumerable<string> ControlsToDo
    {
        get
        {
            // Because the test is >= rather than ==, once all six are cleared the list becomes the
            // single closing string, the same text Both adds when an axis is centred.
            if (_ControlsClear.Count >= ControlNames.Length)
            {
                return new[] { StringTable.LoadString1768() };
            }

            return ControlNames.Where(N => !_ControlsClear.Contains(N));
        }
    }

    public bool WatchingControls { get; set; }

    private static string EngineRun(int I) => I == 1 ? StringTable.LoadString201() : StringTable.LoadString202();

    /// <summary>
    /// True from when a track opens until the start completes, or until Reading drops below 2 with
    /// the switch off.
    /// </summary>
    public bool Starting => _EngineTracks[1] != null || _EngineTracks[2] != null;

    /// <summary>
    /// flapBase is the expected flap index, or null to accept any index of 1 or more.
    /// announceBrakeRelease gates the brake release line.
    /// </summary>
    public void ProcessFrame(AircraftState dataRef, FlightPhase phase, int? flapBase, bool announceBrakeRelease = false)
    {
        for (var EI = 1; EI <= 2; EI++)
        {
            TrackEngine(dataRef, EI);
        }

        if (dataRef.Valid(StringTable.LoadString17()))
        {
            bool PB = dataRef.ParkingBrake;
            // A release is a change from set to not set. A null previous value counts as not set,
            // so the first valid frame never reads as a release.
            bool Released = !PB && _ParkingBrakePrev.GetValueOrDefault();
            _ParkingBrakePrev = PB;
            // TrackEngine has already run for this frame, so Starting reflects this frame's
            // tracks. The line is given once until Reset.
            bool Ready = Released && !_ParkingBrakeCalled && announceBrakeRelease
                && dataRef.OnGround && dataRef.BothEnginesRunning
                && !Starting && !ChecklistRules.IsRolling(dataRef)
                && phase is FlightPhase.Preflight or FlightPhase.Pushback;
            if (Ready && dataRef.GroundSpeed < 3)
            {
                _ParkingBrakeCalled = true;
                AddLine(dataRef, StringTable.LoadString1769(), StringTable.LoadString1770());
            }
        }

        if (dataRef.Valid(StringTable.LoadString976()))
        {
            bool SpoilerSwitch = dataRef[StringTable.LoadString976()] > 0.5;
            // Comparing with false ignores the first valid frame, when the previous value is still
            // null.
            if (SpoilerSwitch && _SpoilerSwitchPrev == false && dataRef.OnGround)
            {
                AnnounceSpoilers(dataRef.TimeUtc);
            }

            _SpoilerSwitchPrev = SpoilerSwitch;
        }

        if (WatchingControls)
        {
            WatchControls(dataRef);
        }

        if (dataRef.Valid(StringTable.LoadString1771()))
        {
            bool SecondSwitch = dataRef[StringTable.LoadString1771()] > 0.5;
            if (SecondSwitch && _SecondSwitchPrev == false && dataRef.OnGround
                && phase is FlightPhase.Preflight or FlightPhase.Pushback)
            {
                AddLine(dataRef, StringTable.LoadString1772(), StringTable.LoadString1773());
            }

            _SecondSwitchPrev = SecondSwitch;
        }

        if (phase == FlightPhase.TaxiOut && dataRef.GroundSpeed > 3)
        {
            // The start time comes from the first moving frame. Slowing to 3 or below keeps it, so
            // the 25 s delay counts from first movement.
            if (_TaxiStartTime == null)
            {
                _TaxiStartTime = dataRef.TimeUtc;
            }

            // With an expected value the index must match exactly; for example, expected 2 with
            // actual 1 or 3 counts as not set.
            bool FlapsSet = flapBase is { } Expected ? dataRef.FlapIndex == Expected : dataRef.FlapIndex >= 1;
            if (FlapsSet)
            {
                // This re-arms the warning, so moving the flaps out of position again later raises
                // it again.
                _TaxiFlapWarning = false;
            }
            else if (!_TaxiFlapWarning && dataRef.TimeUtc - _TaxiStartTime >= TaxiStartDelay)
            {
                _TaxiFlapWarning = true;
                AddLine(dataRef, StringTable.LoadString1774(), StringTable.LoadString1775());
            }
        }
        else if (phase != FlightPhase.TaxiOut)
        {
            _TaxiStartTime = null;
        }
    }

    /// <summary>
    /// Returns text only while the taxi warning is raised in taxi-out and the flaps are still wrong
    /// by ProcessFrame's rule. Otherwise it returns null, and a null or unlisted flapBase uses the
    /// default text.
    /// </summary>
    public string GetFlapCallout(AircraftState dataRef, FlightPhase phase, int? flapBase)
    {
        if (_TaxiFlapWarning && phase == FlightPhase.TaxiOut)
        {
            bool FlapsSet = flapBase is { } Expected ? dataRef.FlapIndex == Expected : dataRef.FlapIndex >= 1;
            if (!FlapsSet)
            {
                return flapBase switch
                {
                    1 => StringTable.LoadString1776(),
                    2 => StringTable.LoadString1777(),
                    3 => StringTable.LoadString1778(),
                    _ => StringTable.LoadString1779(),
                };
            }
        }

        return null;
    }

    /// <summary>
    /// A start-switch rising edge or a low reading opens a track. Later frames give each named
    /// callout at most once, and the track closes when Reading holds steady above 60.
    /// </summary>
    private void TrackEngine(AircraftState dataRef, int Index)
    {
        double First = dataRef[StringTable.LoadString1780() + Index];
        double Reading = dataRef[StringTable.LoadString1781() + Index];
        double Second = dataRef[StringTable.LoadString1782() + Index];
        if (double.IsNaN(Reading))
        {
            return;
        }

        // With 65 or more and no track, the engine is marked done and gets no start callouts.
        if (Reading >= 65 && _EngineTracks[Index] == null)
        {
            _EngineDone[Index] = true;
            return;
        }

        string StartKey = StringTable.LoadString1783() + Index;
        bool HasStartSwitch = dataRef.Valid(StartKey);
        bool StartOn = HasStartSwitch && dataRef[StartKey] > 0.5;
        bool StartRising = StartOn && _StartSwitchPrev[Index] == false;
        _StartSwitchPrev[Index] = HasStartSwitch ? StartOn : null;

        // The track opens only while Reading is below 8 and none exists, so holding the switch on
        // does not reopen it.
        if (StartRising && Reading < 8 && _EngineTracks[Index] == null)
        {
            _EngineDone[Index] = false;
            _EngineTracks[Index] = new EngineTrack { StartTime = dataRef.TimeUtc };
            if (dataRef.OnGround)
            {
                if (Index == 2)
                {
                    Lines.Add(new CalloutMessage(dataRef.TimeUtc, Speaker.FirstOfficer, StringTable.LoadString1784(), StringTable.LoadString1770()));
                }
                else
                {
                    Lines.Add(new CalloutMessage(dataRef.TimeUtc, Speaker.Captain, StringTable.LoadString1785(), StringTable.LoadString1786()));
                }
            }

            Lines.Add(new CalloutMessage(dataRef.TimeUtc,
                StartedByFo.Contains(Index) ? Speaker.FirstOfficer : Speaker.Captain,
                StringTable.LoadString1787() + Index,
                StringTable.LoadString1788() + EngineRun(Index) + StringTable.LoadString67()));
            if (Second >= MinimumCalloutAltitude)
            {
                AddLine(dataRef, StringTable.LoadString1789() + Index, StringTable.LoadString1790());
            }
        }

        // Below 2, done is cleared so a later start is tracked. The track is kept only while the
        // switch is on, as right after the edge when Reading is still near zero.
        if (Reading < 2)
        {
            _EngineDone[Index] = false;
            if (!StartOn)
            {
                _EngineTracks[Index] = null;
            }
            return;
        }

        if (_EngineDone[Index])
        {
            return;
        }

        EngineTrack track = _EngineTracks[Index];
        // Reaching 8 with no track marks the engine done instead of tracking it part way.
        if (track == null && Reading >= 8)
        {
            _EngineDone[Index] = true;
            return;
        }

        // Opens a track for readings from 2 to just under 8 when the switch datum is absent or on,
        // so a start is caught without a seen edge.
        if (track == null && Reading >= 1.5 && (!HasStartSwitch || StartOn))
        {
            track = new EngineTrack { StartTime = dataRef.TimeUtc };
            _EngineTracks[Index] = track;
            AddLine(dataRef, StringTable.LoadString1787() + Index,
                StringTable.LoadString1788() + EngineRun(Index) + StringTable.LoadString67());
            if (Second >= MinimumCalloutAltitude)
            {
                AddLine(dataRef, StringTable.LoadString1789() + Index, StringTable.LoadString1790());
            }
        }

        if (track == null)
        {
            return;
        }

        // Callout filters by name per track, so each threshold line appears once per start.
        if (Reading >= 4)
        {
            Callout(StringTable.LoadString1791(), StringTable.LoadString1792());
        }

        if (Reading >= 15)
        {
            Callout(StringTable.LoadString1793(), StringTable.LoadString1794());
        }

        if (!double.IsNaN(Second))
        {
            if (double.IsNaN(track.lowestValue) || Second < track.lowestValue)
            {
                track.lowestValue = Second;
            }

            // Flags a rise of at least 40 above the lowest Second of this start once Reading is 10
            // or more; for example, lowest 300 and Second 342 at Reading 12 triggers it.
            if (Reading >= DeltaWindow && Second >= track.lowestValue + ChangeStepLimit)
            {
                Callout(StringTable.LoadString1795(), StringTable.LoadString1796());
            }
        }

        double Limit = dataRef.OnGround ? AltitudeLimitOnGround : AltitudeLimitAirborne;
        if (Second > Limit)
        {
            Callout(StringTable.LoadString1797(), StringTable.LoadString1798() + EngineRun(Index) + StringTable.LoadString67());
        }

        if (track.lastSample != TimeSpan.MinValue)
        {
            // If time goes backwards, the stored samples are rebased and both timers cleared,
            // instead of computing a negative rate.
            double Elapsed = (dataRef.TimeUtc - track.lastSample).TotalSeconds;
            if (Elapsed < 0)
            {
                track.lastSample = dataRef.TimeUtc;
                track.previousFirstValue = First;
                track.previousSecondValue = Second;
                track.previousReading = Reading;
                track.holdSince = null;
                track.offsetSince = null;
                return;
            }

            // Frames within 0.05 s of the last sample are skipped without storing, so rates always
            // span more than 50 ms.
            if (Elapsed <= 0.05)
            {
                return;
            }
        }

        // On a track's first sample the delta is 0, so HasPrev is false and no rate test applies.
        double TimeDeltaSeconds = track.lastSample != TimeSpan.MinValue
            ? (dataRef.TimeUtc - track.lastSample).TotalSeconds
            : 0;
        bool HasPrev = TimeDeltaSeconds > 0.05 && !double.IsNaN(track.previousReading);
        // Steady means at most 0.5 per second; for example, 62.0 to 62.4 over 1 s passes, while
        // 62.0 to 63.0 fails.
        bool ReadingSteady = HasPrev && Math.Abs(Reading - track.previousReading) / TimeDeltaSeconds <= 0.5;
        // Because && binds tighter than ||, NaN always passes. Otherwise First must lie in [20,
        // 30) and change by at most 0.6 per second, and Second must lie in [380, 520) and change
        // by at most 10 per second.
        bool FirstGood = double.IsNaN(First)
            || First >= MinLowerBound && First < MinUpperBound
            && (double.IsNaN(track.previousFirstValue) || !HasPrev || Math.Abs(First - track.previousFirstValue) / TimeDeltaSeconds <= RateTolerance);
        bool SecondGood = double.IsNaN(Second)
            || Second >= MinSpeedWindow && Second < UpperBound
            && (double.IsNaN(track.previousSecondValue) || !HasPrev || Math.Abs(Second - track.previousSecondValue) / TimeDeltaSeconds <= DeltaWindow);

        // The offset timer needs only a steady Reading for 10 s. The hold timer also needs Reading
        // below 70 and First and Second good for 2 s, and any frame that breaks a condition resets
        // its timer.
        if (Reading >= ReadingHighThreshold)
        {
            if (ReadingSteady)
            {
                track.offsetSince ??= dataRef.TimeUtc;
            }
            else
            {
                track.offsetSince = null;
            }

            if (Reading < StableLimitHigh && ReadingSteady && FirstGood && SecondGood)
            {
                track.holdSince ??= dataRef.TimeUtc;
            }
            else
            {
                track.holdSince = null;
            }

            if (track.holdSince is { } HoldSince && dataRef.TimeUtc - HoldSince >= CooldownShort
                || track.offsetSince is { } OffsetSince && dataRef.TimeUtc - OffsetSince >= CooldownLong)
            {
                // Completion clears the track and marks the engine done, so later frames return
                // early until Reading drops below 2.
                Callout(StringTable.LoadString1799(), StringTable.LoadString1800() + EngineRun(Index) + StringTable.LoadString1801());
                _EngineDone[Index] = true;
                _EngineTracks[Index] = null;
                StartedByFo.Remove(Index);
                return;
            }
        }
        else
        {
            track.holdSince = null;
            track.offsetSince = null;

            // Below 60, once more than 75 s have passed since the track opened, a one-off line is
            // added.
            if (dataRef.TimeUtc - track.StartTime > TaxiWarmupDelay)
            {
                Callout(StringTable.LoadString1802(), StringTable.LoadString1803());
            }
        }

        track.lastSample = dataRef.TimeUtc;
        track.previousFirstValue = First;
        track.previousSecondValue = Second;
        track.previousReading = Reading;

        // seenCallouts belongs to the track, so a new start can give the same callouts again.
        void Callout(string Name, string Text)
        {
            if (track.seenCallouts.Add(Name))
            {
                AddLine(dataRef, Name + StringTable.LoadString275() + Index, Text);
            }
        }
    }

    /// <summary>
    /// Each extreme and each re-centring is announced once. The check stops for good if an axis is
    /// missing, and completes when six extremes and three re-centrings are recorded.
    /// </summary>
    private void WatchControls(AircraftState dataRef)
    {
        if (ControlsChecked)
        {
            return;
        }

        if (!dataRef.Valid(StringTable.LoadString1804())
            || !dataRef.Valid(StringTable.LoadString1805())
            || !dataRef.Valid(StringTable.LoadString1806()))
        {
            // This stops further checks until Reset, even if the data appears later.
            ControlsChecked = true;
            return;
        }

        if (dataRef[StringTable.LoadString1804()] <= -0.9)
        {
            AnnounceControl(StringTable.LoadString1807());
        }

        if (dataRef[StringTable.LoadString1804()] >= 0.9)
        {
            AnnounceControl(StringTable.LoadString1808());
        }

        if (dataRef[StringTable.LoadString1805()] <= -0.9)
        {
            AnnounceControl(StringTable.LoadString1809());
        }

        if (dataRef[StringTable.LoadString1805()] >= 0.9)
        {
            AnnounceControl(StringTable.LoadString1810());
        }

        // The third axis uses -0.8 and RudderThreshold (0.8), looser than the 0.9 used for the
        // other two.
        if (dataRef[StringTable.LoadString1806()] <= -0.8)
        {
            AnnounceControl(StringTable.LoadString1811());
        }

        if (dataRef[StringTable.LoadString1806()] >= RudderThreshold)
        {
            AnnounceControl(StringTable.LoadString1812());
        }

        Both(
            StringTable.LoadString1813(),
            StringTable.LoadString1807(),
            StringTable.LoadString1808(),
            dataRef[StringTable.LoadString1804()]);

        Both(
            StringTable.LoadString1814(),
            StringTable.LoadString1809(),
            StringTable.LoadString1810(),
            dataRef[StringTable.LoadString1805()]);

        Both(
            StringTable.LoadString1815(),
            StringTable.LoadString1811(),
            StringTable.LoadString1812(),
            dataRef[StringTable.LoadString1806()]);

        if (_ControlsClear.Count == ControlNames.Length && _ControlsFixed.Count == 3)
        {
            ControlsChecked = true;
        }

        void AnnounceControl(string Name)
        {
            if (_ControlsClear.Add(Name))
            {
                // The line name is the prefix plus the lowercased name with spaces turned into
                // underscores; for example, "Ab Cd" becomes "ab_cd".
                AddLine(dataRef, StringTable.LoadString1816() + Name.ToLowerInvariant().Replace(' ', '_'), Name);
            }
        }

        void Both(string Name, string Low, string High, double Position)
        {
            // Centring counts only after both extremes were seen and the axis is back within ±0.1.
            if (_ControlsClear.Contains(Low) && _ControlsClear.Contains(High)
                && Math.Abs(Position) <= 0.1 && _ControlsFixed.Add(Name))
            {
                AddLine(dataRef, StringTable.LoadString1817() + Name, StringTable.LoadString1768());
            }
        }
    }

    /// <summary>
    /// Engine tracks, switch histories, the spoilers timestamp, StartedByFo and Lines are not
    /// cleared.
    /// </summary>
    public void Reset()
    {
        _ControlsClear.Clear();
        _ControlsFixed.Clear();
        ControlsChecked = false;
        WatchingControls = false;
        _TaxiFlapWarning = false;
        _TaxiStartTime = null;
        _ParkingBrakeCalled = false;
        _ParkingBrakePrev = null;
    }

    private void AddLine(AircraftState dataRef, string Name, string Text)
    {
        Lines.Add(new CalloutMessage(dataRef.TimeUtc, Speaker.FirstOfficer, Name, Text));
    }

    /// <summary>
    /// lastSample at MinValue and NaN previous values mean no sample has been stored yet.
    /// </summary>
    private sealed class EngineTrack
    {
        public TimeSpan StartTime;
        public TimeSpan? holdSince;
        public TimeSpan? offsetSince;
        public readonly HashSet<string> seenCallouts = new HashSet<string>();
        public TimeSpan lastSample = TimeSpan.MinValue;
        public double previousFirstValue = double.NaN;
        public double previousSecondValue = double.NaN;
        public double previousReading = double.NaN;
        public double lowestValue = double.NaN;
    }
}
