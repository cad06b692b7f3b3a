/*
 * Simulates cabin activity from per-frame aircraft state and produces its effects only as entries
 * in public lists. Update is the single entry point. It captures the sim and wall clocks, decides
 * a Mode and syncs passengers with occupied stations. While the service value reads zero, it also
 * drives signs, lavatory visits, meal orders and cabin dressing, and in every active mode it then
 * runs noises, talk, belt announcements, cue release and the landing reaction. Each write goes
 * through Send into valueLog, and shared bookkeeping (written, observed, serviceSlots,
 * slotTouchedAt) lets later frames skip repeats, detect user overrides and clear slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Efb;
using App.Text;
using ZalmeVex.Core;

namespace Aircraft.CabinSound;

/// <summary>
/// Runs the cabin as a small world of its own: passengers found in their seats,
/// seat signs, lavatory visits, meal and drink orders, shades, lamps, tables,
/// ambient clips, belt announcements and a landing reaction. It does no I/O:
/// <see cref="Update"/> turns each frame's state into commands and cues that
/// the host drains from the public lists.
/// </summary>
public sealed partial class CabinSimulator
{
    /// <summary>
    /// Cabin phase picked by DecideMode each frame. Off makes Update return right after the
    /// mode-change bookkeeping, and Cruise is the only mode in which UpdateMealService places
    /// orders.
    /// </summary>
    public enum Mode
    {
        Off,
        Boarding,
        TakeoffLanding,
        Cruise,
        Rest
    }

    /// <summary>
    /// Meal period picked from the local hour by PeriodFor and used to index mealMenus; a
    /// passenger's second or later order uses Afternoon regardless of the hour.
    /// </summary>
    private enum Period
    {
        Breakfast,
        Lunch,
        Afternoon,
        Dinner,
        Night
    }

    /// <summary>
    /// TrackBoarding scans stations MinStation through MaxStation inclusive, so there are at most
    /// ten passengers, and Passenger.Seat maps these stations to seats 1 through 10.
    /// </summary>
    public const int MinStation = 5;

    public const int MaxStation = 14;

    /// <summary>
    /// A station counts as occupied when its state value is at least 40; once it drops below that,
    /// the passenger is removed on the next scan.
    /// </summary>
    public const int SeatedThreshold = 40;

    public const int MaxRow = 12;

    /// <summary>
    /// Section letters A, B and C map to service slots 2, 3 and 4 by subtracting 'A' and adding
    /// this offset; indexing into the section string goes the other way by subtracting it.
    /// </summary>
    public const int SlotOffset = 2;

    public const string PaxSignSeatBeltsKey = "L:INI_PAX_SIGN_SEAT_BELTS";

    public const string CabinOrderSeqKey = "L:INI_CABIN_ORDER_SEQ";

    public const string CabinMenuFoodOffKey = "L:INI_CABIN_MENU_FOOD_OFF";

    public const string CabinMenuDrinkOffKey = "L:INI_CABIN_MENU_DRINK_OFF";

    public const string CockpitCurtainPositionKey = "L:1:Anim_CAB_CURTAIN_COCKPIT_Position";

    public const string PaxCurtainPositionKey = "L:1:Anim_CAB_CURTAIN_PAX_Position";

    public const string SlidingDoorPositionKey = "L:1:Anim_CAB_INT_SlidingDoor_Position";

    public const string DoorAPositionKey = "L:1:Anim_CAB_INT_DOOR_A_Position";

    public const string DoorBPositionKey = "L:1:Anim_CAB_INT_DOOR_B_Position";

    /// <summary>
    /// LevelOff, LevelHalf and LevelFull are the values ShadeLevelFor hands to SetManaged for each
    /// row; the shade log text is chosen by comparing the level with exactly 0 and exactly 1.
    /// </summary>
    public const double LevelOff = 0d;

    public const double LevelHalf = 0.5;

    public const double LevelFull = 1d;

    public const double LevelFullAlt = 1d;

    public const double LevelNone = 0d;

    public const string AttendantNarrationKey = "L:attendant_narration";

    /// <summary>
    /// Peak sink above which a landing is logged and may get a reaction clip. The check is "&lt;=",
    /// so a peak of exactly 400 does not qualify.
    /// </summary>
    public const double LandingSinkThreshold = 400d;

    /// <summary>
    /// A new passenger's Trait is drawn uniformly from this pool. The first entry is also the
    /// default Doing value, and the last is the activity UpdateActivities picks through restChance
    /// and forces for any passenger who has it as a trait.
    /// </summary>
    public static readonly string[] Traits =
    {
        StringTable.LoadString620(), StringTable.LoadString642(), StringTable.LoadString644(),
        StringTable.LoadString670(), StringTable.LoadString621()
    };

    /// <summary>
    /// One service slot per cabin section (A=2, B=3, C=4), matching Passenger.Slot.
    /// </summary>
    public static readonly int[] ServiceSlots = { 2, 3, 4 };

    /// <summary>
    /// ExtraCourseSlots and DrinkOnlySlots are tested against drink item numbers, and
    /// FullMealStations against food item numbers. PlaceOrder and ServeSlot use them to choose
    /// which cues to queue.
    /// </summary>
    public static readonly HashSet<int> ExtraCourseSlots = new() { 2, 3, 4 };

    public static readonly HashSet<int> DrinkOnlySlots = new() { 6, 7 };

    public static readonly HashSet<int> FullMealStations = new() { 1, 2, 3, 4, 5, 6, 7, 8 };

    /// <summary>
    /// For each period this holds the preferred food items, the preferred drink items and a base
    /// food chance that PlaceOrder multiplies by the passenger's Appetite. Item numbers lie within
    /// 1 to 12, like the stock keys.
    /// </summary>
    private static readonly Dictionary<Period, (int[] Foods, int[] Drinks, double FoodChance)> mealMenus = new()
    {
        [Period.Breakfast] = (new[] { 9, 10, 12, 3 }, new[] { 6, 7, 5, 1, 2 }, 0.75),
        [Period.Lunch] = (new[] { 1, 2, 3, 4, 5, 6, 8 }, new[] { 1, 2, 3, 4, 5, 6, 7, 9, 12 }, 0.9),
        [Period.Afternoon] = (new[] { 3, 8, 9, 10, 11, 12, 5 }, new[] { 1, 2, 3, 4, 5, 6, 7, 12, 9 }, 0.55),
        [Period.Dinner] = (new[] { 1, 2, 4, 6, 7, 8, 11 }, new[] { 8, 9, 10, 12, 6, 7, 11 }, 0.9),
        [Period.Night] = (new[] { 3, 9, 10, 11, 12 }, new[] { 6, 7, 11, 8, 2 }, 0.4)
    };

    /// <summary>
    /// Indexed by seat 1 to 10 (clamped), this gives the row numbers whose shades belong to that
    /// seat. Some seats share rows, e.g. seats 5 and 6 both map to rows 9 and 11, so UpdateRowShade
    /// takes the highest level wanted by anyone on a row.
    /// </summary>
    private static readonly int[][] zoneSeats =
    {
        new[] { 4, 6 }, new[] { 8, 10 }, new[] { 2, 3 }, new[] { 5, 7 }, new[] { 9, 11 },
        new[] { 9, 11 }, new[] { 13, 15 }, new[] { 13, 15 }, new[] { 17 }, new[] { 19, 21 }
    };

    /// <summary>
    /// Rows driven together, all set to 1 or all to 0, by the cabin-wide shade step in
    /// UpdateCabinDressing; none of them appears in zoneSeats, so per-seat and cabin-wide shades
    /// never fight over a row.
    /// </summary>
    public static readonly int[] ShadeStations = { 12, 14, 16, 18, 20, 22, 23, 24 };

    /// <summary>
    /// Maps seats 1 to 10 to the StationLabel number used for lamps. Seats sharing an id, such as 5
    /// and 6 on station 4, share one lamp, which is on if any of them needs it.
    /// </summary>
    private static readonly int[] zoneMealIds = { 10, 12, 1, 3, 4, 4, 6, 6, 7, 9 };

    /// <summary>
    /// Seconds each cue is assumed to play. QueueCue uses this to space cues and falls back to 2.5
    /// seconds for a cue not listed here.
    /// </summary>
    private static readonly Dictionary<string, double> cueDurations = new()
    {
        [StringTable.LoadString590()] = 6d,
        [StringTable.LoadString591()] = 2.5,
        [StringTable.LoadString592()] = 1.5,
        [StringTable.LoadString593()] = 1.5,
        [StringTable.LoadString594()] = 5d,
        [StringTable.LoadString600()] = 2.5,
        [StringTable.LoadString599()] = 2d,
        [StringTable.LoadString601()] = 3.5,
        [StringTable.LoadString602()] = 1.5,
        [StringTable.LoadString574()] = 1d,
        [StringTable.LoadString577()] = 1d,
        [StringTable.LoadString575()] = 5d,
        [StringTable.LoadString576()] = 3d,
        [StringTable.LoadString646()] = 2.5,
        [StringTable.LoadString647()] = 2d,
        [StringTable.LoadString648()] = 2d,
        [StringTable.LoadString649()] = 3.5,
        [StringTable.LoadString643()] = 2.5,
        [StringTable.LoadString645()] = 4d,
        [StringTable.LoadString641()] = 7d,
        [StringTable.LoadString634()] = 0.5
    };

    public static readonly Dictionary<string, string> keyAliases = new()
    {
        [StringTable.LoadString671()] = StringTable.LoadString672(),
        [StringTable.LoadString673()] = StringTable.LoadString674(),
        [StringTable.LoadString675()] = StringTable.LoadString676(),
        [StringTable.LoadString677()] = StringTable.LoadString678()
    };

    /// <summary>
    /// Output lists for the host to drain: valueLog gets each Send as value and key text, cueLog
    /// sound cues, eventLog readable events, channelQueue clip ids per audio channel, and
    /// beltCueLog belt announcements. This class only appends to them.
    /// </summary>
    public readonly List<string> valueLog = new();

    public readonly List<string> cueLog = new();

    public readonly List<string> eventLog = new();

    public readonly List<(CrewPaxAudio.Channel Channel, int Id)> channelQueue = new();

    public readonly List<string> beltCueLog = new();

    /// <summary>
    /// Source of every random choice; passing a seeded instance to the constructor makes delays,
    /// traits and picks repeatable.
    /// </summary>
    private readonly Random random;
    /// <summary>
    /// Keyed by station and kept sorted, so every per-passenger loop runs in station order, which
    /// matters where a loop stops at the first match.
    /// </summary>
    private readonly SortedDictionary<int, Passenger> passengers = new();
    /// <summary>
    /// Sim time at which a slot's notify flag, set to 1 by PlaceOrder, goes back to 0 at the end of
    /// Update.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> slotFlagClearAt = new();
    /// <summary>
    /// Per-slot service record. DueAt is when a waiting order gets served, ClearAt is when a served
    /// tray is cleared (null until served), Ordered marks orders placed here, and Food and Drink
    /// are kept so ClearAllSlots can return stock.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan DueAt, TimeSpan? ClearAt, bool Ordered, int Food, int Drink)> serviceSlots = new();
    /// <summary>
    /// Last value written here per key, with writtenAt holding the wall time of that write.
    /// SetManaged uses it to skip repeats, and UpdateCabinDressing compares it with the live state
    /// to spot changes made by someone else.
    /// </summary>
    private readonly Dictionary<string, double> written = new();
    /// <summary>
    /// Table keys opened for meal service or seen open; once a served table is recorded here,
    /// UpdateCabinDressing keeps touching it even when tables are not managed, so that it can be
    /// closed later.
    /// </summary>
    private readonly HashSet<string> tablesOut = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TimeSpan> writtenAt = new();
    /// <summary>
    /// Keys a user changed against our write, with the sim time until which SetManaged and
    /// ReleaseKeys leave them alone (30 minutes after detection).
    /// </summary>
    private readonly Dictionary<string, TimeSpan> overrides = new();
    /// <summary>
    /// Cues with the wall time each may play; Update releases the earliest due one per frame.
    /// </summary>
    private readonly List<(TimeSpan At, string Cue)> cueQueue = new();
    /// <summary>
    /// Last live value seen for each written key and the wall time it last changed; a mismatch must
    /// hold for 2 seconds before it counts as an override.
    /// </summary>
    private readonly Dictionary<string, (double Value, TimeSpan Since)> observed = new();
    /// <summary>
    /// Ids of the last 12 picked clips, oldest first, so PickClip prefers clips not played
    /// recently.
    /// </summary>
    private readonly List<int> recentClips = new();
    /// <summary>
    /// Wall time of the last write to a slot. For 5 seconds afterwards the slot's status is not
    /// acted on, so a value written this frame is not read back stale on the next one.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> slotTouchedAt = new();
    /// <summary>
    /// Stock values written here with their wall time, which ReadStock uses in place of the state
    /// for 5 seconds.
    /// </summary>
    private readonly Dictionary<string, (double Value, TimeSpan At)> stockWrites = new();

    /// <summary>
    /// now is the sim time from state.TimeUtc and drives order, lavatory, activity and noise
    /// timers. wallNow comes from the Wall delegate and drives cue timing, settling, touch windows
    /// and override detection.
    /// </summary>
    private TimeSpan now;
    private Mode lastSignMode;
    private bool? lastSecondSign;
    private bool wasPaused;
    private AircraftState? lastState;
    private TimeSpan wallNow;
    private bool wasServiceActive;
    private int? lastLayout;
    /// <summary>
    /// Until this wall time, override detection is skipped after a mode or layout change has thrown
    /// away the write history.
    /// </summary>
    private TimeSpan settleUntil;
    private TimeSpan? aloftSince;
    /// <summary>
    /// Set while on the ground; the next switch into Cruise zeroes every passenger's order count
    /// once and clears the flag.
    /// </summary>
    private bool resetOrders = true;
    /// <summary>
    /// True only for the first Update call, so passengers found seated at startup do not each
    /// trigger a boarding cue.
    /// </summary>
    private bool firstUpdate = true;
    private TimeSpan? nextLavatoryAt;
    private TimeSpan? lastLongLavCueAt;
    /// <summary>
    /// Active lavatory visit: the door key, a step from 1 to 4 and the sim time the next step is
    /// due.
    /// </summary>
    private (string Door, int Step, TimeSpan At)? lavatoryVisit;
    private TimeSpan? lastOrderAt;
    /// <summary>
    /// serviceDirty means slots may hold values placed here that must be cleared when service
    /// stops. clearPending means a clear could not finish because some slots were skipped as
    /// recently touched.
    /// </summary>
    private bool serviceDirty;
    private bool clearPending;
    private bool cabinShadesDown;
    /// <summary>
    /// Sim time before which row shades are not re-evaluated; it is pushed out only after a change
    /// is logged.
    /// </summary>
    private TimeSpan nextShadeLog;
    private TimeSpan nextNoiseAt;
    /// <summary>
    /// Wall time when the last queued cue ends. QueueCue never schedules a new cue before it, which
    /// keeps cues from overlapping.
    /// </summary>
    private TimeSpan cueFreeAt;
    /// <summary>
    /// Wall time when the sim pause began, used to shift cue and settle times on resume.
    /// </summary>
    private TimeSpan? simPausedAt;
    /// <summary>
    /// Each flag records that its feature has written keys, so that turning the option off releases
    /// those keys once.
    /// </summary>
    private bool shadesManaged;
    private bool lampsManaged;
    private bool tablesManaged;
    /// <summary>
    /// Voice and fx channels each track until when a clip is playing and when the next one may
    /// start, all in wall time.
    /// </summary>
    private TimeSpan voiceBusyUntil;
    private TimeSpan fxBusyUntil;
    private TimeSpan nextVoiceAt;
    private TimeSpan nextFxAt;
    /// <summary>
    /// Wall time until which talk clips are held back after a belt announcement.
    /// </summary>
    private TimeSpan beltQuietUntil;
    /// <summary>
    /// Last talk context (mode label plus serving suffix); a change reschedules the next voice and
    /// fx clips.
    /// </summary>
    private string talkContext = StringTable.LoadString124();
    private bool? lastSignOn;
    private TimeSpan? signOffSince;
    private bool wasAirborne;
    /// <summary>
    /// Belt announcement waiting to be released, with the sim time it becomes due.
    /// </summary>
    private (string Cue, TimeSpan At)? pendingBeltCue;
    private double lastVerticalSpeed;
    /// <summary>
    /// Largest descent rate seen in the frames right after touchdown; UpdateLandingReaction
    /// compares it with LandingSinkThreshold.
    /// </summary>
    private double peakSink;
    private TimeSpan? touchdownAt;
    private TimeSpan? airborneSince;
    private bool landingRated;
    private TimeSpan? lastAirborneAt;

    public CabinSimulator(Random? random = null)
    {
        this.random = random ?? new Random();
    }

    /// <summary>
    /// Default options built positionally; the last two arguments are null, so lamps and tables
    /// follow Shades through LampsOn and TablesOn.
    /// </summary>
    public CabinOptions Settings { get; set; } = new CabinOptions(true, StringTable.LoadString261(), true, false, 2,
        StringTable.LoadString549(), StringTable.LoadString549(), true, true, true, true, true, true, null, null);

    public Mode Now { get; private set; } = Mode.Off;

    /// <summary>
    /// Builds a fresh list on each access, ordered by station, so callers get a snapshot that later
    /// updates do not change.
    /// </summary>
    public IReadOnlyList<Passenger> Aboard => passengers.Values
        .OrderBy(p => p.Station)
        .ToList();

    public IReadOnlyList<ClipInjector.ClipEntry> Clips { get; set; } = Array.Empty<ClipInjector.ClipEntry>();

    /// <summary>
    /// Clock for wallNow. The default returns the state's UTC time, which makes wall time equal to
    /// sim time.
    /// </summary>
    public Func<AircraftState, TimeSpan> Wall { get; set; } = s => s.TimeUtc;

    /// <summary>
    /// Paused stops Update right after the clocks are captured; when it is cleared, written values
    /// are reloaded from the state and both signs are resent.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>
    /// SimPaused keeps mode tracking running but skips the rest of the frame; when it ends, queued
    /// cue times are shifted by the pause length.
    /// </summary>
    public bool SimPaused { get; set; }

    /// <summary>
    /// Multiplier for most random intervals: 1.5 for one Lively value, 0.6 for another and 1
    /// otherwise. Larger means longer waits, e.g. at 1.5 the lavatory gap becomes 18 to 45 minutes.
    /// </summary>
    private double Pace
    {
        get
        {
            if (Settings.Lively == StringTable.LoadString545()) return 1.5;
            if (Settings.Lively == StringTable.LoadString546()) return 0.6;
            return 1d;
        }
    }

    /// <summary>
    /// Delay to a passenger's first order. Two named settings use fixed ranges that Pace does not
    /// scale; any other value uses 8 to 35 minutes times Pace, e.g. 12 to 52.5 minutes at Pace 1.5.
    /// </summary>
    private TimeSpan FirstOrderDelay()
    {
        if (Settings.FirstOrder == StringTable.LoadString547()) return Minutes(3, 12);
        if (Settings.FirstOrder == StringTable.LoadString548()) return Minutes(25, 60);
        return Minutes(8 * Pace, 35 * Pace);
    }

    /// <summary>
    /// Per-slot key made of a prefix, the slot number, a separator and a suffix; the service code
    /// and LookupKeys rely on this same form.
    /// </summary>
    public static string ComposeKey(int slot, string suffix)
        => StringTable.LoadString550() + slot + StringTable.LoadString275() + suffix;

    /// <summary>
    /// Stock key for a food or drink item; CanServe treats a value of 2 or more there as out of
    /// stock.
    /// </summary>
    public static string ComposeSlotKey(bool food, int item)
        => StringTable.LoadString551() + (food ? StringTable.LoadString553() : StringTable.LoadString552())
           + StringTable.LoadString554() + item;

    /// <summary>
    /// Yields key names with their first two characters cut off by Substring(2). The order is 8
    /// fixed keys, 9 suffixes for each of the 3 slots, food and drink stock for items 1 to 12, rows
    /// 1 to 24, stations 1 to 18, 5 table keys and 1 more fixed key, 107 in total.
    /// </summary>
    public static IEnumerable<string> LookupKeys()
    {
        foreach (var key in new[]
                 {
                     StringTable.LoadString565(), StringTable.LoadString567(), StringTable.LoadString1994(),
                     StringTable.LoadString569(), StringTable.LoadString568(), StringTable.LoadString358(),
                     StringTable.LoadString582(), StringTable.LoadString581()
                 })
        {
            yield return key.Substring(2);
        }
        foreach (var slot in ServiceSlots)
        {
            foreach (var suffix in new[]
                     {
                         StringTable.LoadString578(), StringTable.LoadString579(), StringTable.LoadString580(),
                         StringTable.LoadString586(), StringTable.LoadString587(), StringTable.LoadString553(),
                         StringTable.LoadString552(), StringTable.LoadString598(), StringTable.LoadString557()
                     })
            {
                yield return ComposeKey(slot, suffix).Substring(2);
            }
        }
        for (int item = 1; item <= 12; item++)
        {
            yield return ComposeSlotKey(true, item).Substring(2);
            yield return ComposeSlotKey(false, item).Substring(2);
        }
        for (int row = 1; row <= 24; row++)
            yield return RowLabel(row).Substring(2);
        for (int station = 1; station <= 18; station++)
            yield return StationLabel(station).Substring(2);
        foreach (var name in new[]
                 {
                     StringTable.LoadString639(), StringTable.LoadString618(), StringTable.LoadString619(),
                     StringTable.LoadString616(), StringTable.LoadString617()
                 })
        {
            yield return PrefixedKey(name).Substring(2);
        }
        yield return StringTable.LoadString364().Substring(2);
    }

    /// <summary>
    /// Runs one frame, and the order matters. Clocks are captured before the Paused check, and the
    /// mode is decided before the SimPaused check, so mode changes still get logged. Boarding runs
    /// before service, so a new passenger gets an order time in the same frame. Cue release comes
    /// after all producers, so a cue queued with zero delay can play in the frame that queued it.
    /// </summary>
    public void Update(AircraftState state, FlightPhase phase, double localHour)
    {
        now = state.TimeUtc;
        lastState = state;
        wallNow = Wall(state);
        if (Paused)
        {
            wasPaused = true;
            return;
        }
        // After a host pause, each written key takes its live value and time so changes made
        // during the pause are not seen as overrides. Resetting lastSignMode and lastSecondSign
        // makes UpdateSigns resend both signs.
        if (wasPaused)
        {
            wasPaused = false;
            foreach (var key in written.Keys.ToList())
            {
                if (state.Has(key))
                {
                    written[key] = state[key];
                    writtenAt[key] = wallNow;
                }
            }
            lastSignMode = Mode.Off;
            lastSecondSign = null;
        }

        // Service features run only when this state value is exactly 0; any other value counts as
        // inactive.
        var serviceActive = state.GetInt(StringTable.LoadString555()) == 0;
        int? layout = state.Has(StringTable.LoadString366())
            ? (int)Math.Round(state[StringTable.LoadString366()])
            : null;
        // A change of the layout value, once a previous value has been seen, drops the write
        // history so keys under the new layout are not mistaken for overrides, and holds off
        // override checks for 12 seconds.
        if (layout is int current && lastLayout is int previous && current != previous)
        {
            written.Clear();
            writtenAt.Clear();
            observed.Clear();
            settleUntil = wallNow + TimeSpan.FromSeconds(12);
        }
        lastLayout = layout;

        // With Settings.On false the mode is Off whatever the state says. OnModeChanged runs
        // before Now is updated, so it still receives the old mode as from.
        var mode = !Settings.On ? Mode.Off : DecideMode(state, phase);
        if (mode != Now)
        {
            eventLog.Add(StringTable.LoadString354() + ModeLabel(Now) + StringTable.LoadString556() + ModeLabel(mode));
            OnModeChanged(Now, mode);
            Now = mode;
        }
        if (mode == Mode.Off)
        {
            talkContext = StringTable.LoadString124();
            return;
        }

        // While the sim is paused, only the next voice clip is pushed to at least 20 seconds out,
        // and the first paused wall time is remembered.
        if (SimPaused)
        {
            nextVoiceAt = Later(nextVoiceAt, wallNow + TimeSpan.FromSeconds(20));
            simPausedAt ??= wallNow;
            return;
        }
        // On resume, queued cues, cueFreeAt and a settle deadline not yet reached are moved
        // forward by the pause length. E.g. a cue due 3 s after a 60 s pause began becomes due 3 s
        // after the resume.
        if (simPausedAt is TimeSpan pausedAt)
        {
            var shift = wallNow - pausedAt;
            simPausedAt = null;
            for (int i = 0; i < cueQueue.Count; i++)
                cueQueue[i] = (cueQueue[i].At + shift, cueQueue[i].Cue);
            cueFreeAt += shift;
            if (settleUntil > pausedAt)
                settleUntil += shift;
        }

        if (state.OnGround)
            wasAirborne = false;

        TrackBoarding(state, mode);
        // The frame service stops, an open lavatory door and pending notify flags are reset to 0,
        // write history and slot records are dropped, cues with either of two prefixes are removed
        // and any pending belt cue is cancelled.
        if (serviceActive)
        {
            UpdateSigns(state, mode);
            if (Settings.Lavatories)
                UpdateLavatory(state, mode);
            else
                EndLavatoryVisit();
            UpdateMealService(state, mode, localHour);
        }
        else if (wasServiceActive)
        {
            EndLavatoryVisit();
            foreach (var slot in slotFlagClearAt.Keys.ToList())
            {
                Send(ComposeKey(slot, StringTable.LoadString557()), 0);
                slotFlagClearAt.Remove(slot);
            }
            written.Clear();
            writtenAt.Clear();
            observed.Clear();
            serviceSlots.Clear();
            cueQueue.RemoveAll(q => q.Cue.StartsWith(StringTable.GetString3681())
                                    || q.Cue.StartsWith(StringTable.GetString3682()));
            pendingBeltCue = null;
        }
        wasServiceActive = serviceActive;

        UpdateActivities(state, mode);
        if (serviceActive)
            UpdateCabinDressing(state, mode);
        if (Settings.Noises)
            UpdateNoises(mode, state[StringTable.LoadString558()] >= 2.5);
        UpdateTalk(state, mode);
        if (serviceActive)
            UpdateBeltAnnouncements(state, mode);

        // Releases at most one cue per frame, the earliest due one; other due cues wait for later
        // frames.
        if (cueQueue.Count > 0)
        {
            var next = cueQueue.MinBy(q => q.At);
            if (wallNow >= next.At)
            {
                cueLog.Add(next.Cue);
                cueQueue.Remove(next);
            }
        }

        UpdateLandingReaction(state);

        // Notify flags set by PlaceOrder go back to 0 once their 5 to 10 second hold on the sim
        // clock runs out.
        if (serviceActive)
        {
            foreach (var (slot, at) in slotFlagClearAt.ToList())
            {
                if (now >= at)
                {
                    Send(ComposeKey(slot, StringTable.LoadString557()), 0);
                    slotFlagClearAt.Remove(slot);
                }
            }
        }
    }

    /// <summary>
    /// Off and any value not listed share the default label.
    /// </summary>
    public static string ModeLabel(Mode mode)
    {
        switch (mode)
        {
            case Mode.Boarding:
                return StringTable.LoadString368();
            case Mode.TakeoffLanding:
                return StringTable.LoadString369();
            case Mode.Cruise:
                return StringTable.LoadString370();
            case Mode.Rest:
                return StringTable.LoadString371();
            default:
                return StringTable.LoadString165();
        }
    }

    /// <summary>
    /// On the ground, Preflight or Parked gives Boarding and any other phase gives TakeoffLanding;
    /// both on-ground cases and the low or out-of-phase case reset aloftSince, so the 30-minute
    /// Rest timer restarts.
    /// </summary>
    private Mode DecideMode(AircraftState state, FlightPhase phase)
    {
        var signOn = CabinCallService.IsCallButtonPressed(state);
        if (state.OnGround)
        {
            aloftSince = null;
            return phase is FlightPhase.Preflight or FlightPhase.Parked ? Mode.Boarding : Mode.TakeoffLanding;
        }
        // Airborne but at or below 10000 altitude, or in a phase other than Climb, Cruise or
        // Descent, counts as TakeoffLanding.
        if (!(state.Altitude > 10000 && phase is FlightPhase.Climb or FlightPhase.Cruise or FlightPhase.Descent))
        {
            aloftSince = null;
            return Mode.TakeoffLanding;
        }
        // With CabinCallService.IsCallButtonPressed true, the mode stays TakeoffLanding until
        // aloftSince has been set, and again during Descent; aloftSince is not started while that
        // holds.
        if (signOn && (aloftSince == null || phase == FlightPhase.Descent))
            return Mode.TakeoffLanding;
        aloftSince ??= now;
        var isWarm = state[StringTable.LoadString558()] >= 2.5;
        var restLayout = state.Has(StringTable.LoadString366())
                         && Math.Abs(state[StringTable.LoadString366()] - 3) < 0.5;
        // Rest needs the Cruise phase plus either the layout value 3 (within 0.5) or the isWarm
        // value with more than 30 minutes since aloftSince; every other high-altitude case is
        // Cruise.
        if (phase != FlightPhase.Cruise
            || !restLayout && (!isWarm || !(now - aloftSince.Value > TimeSpan.FromMinutes(30))))
            return Mode.Cruise;
        return Mode.Rest;
    }

    /// <summary>
    /// Every mode change drops write history and waits 12 wall seconds before checking for
    /// overrides, since the new mode rewrites many keys.
    /// </summary>
    private void OnModeChanged(Mode from, Mode to)
    {
        written.Clear();
        writtenAt.Clear();
        observed.Clear();
        settleUntil = wallNow + TimeSpan.FromSeconds(12);
        // Switching Off forgets open tables, closes a lavatory visit, resets notify flags and
        // drops all cues and any pending belt cue.
        if (to == Mode.Off)
        {
            tablesOut.Clear();
            EndLavatoryVisit();
            foreach (var slot in slotFlagClearAt.Keys.ToList())
            {
                Send(ComposeKey(slot, StringTable.LoadString557()), 0);
                slotFlagClearAt.Remove(slot);
            }
            cueQueue.Clear();
            pendingBeltCue = null;
        }
        // Entering Cruise from anything but Rest gives every passenger a new first-order time;
        // coming back from Rest keeps existing order times.
        if (to == Mode.Cruise && from != Mode.Rest)
        {
            foreach (var pax in passengers.Values)
                pax.NextOrderAt = now + FirstOrderDelay();
        }
        // Entering or leaving Rest ends every current activity, so UpdateActivities picks new ones
        // the next time it runs.
        if (from == Mode.Rest || to == Mode.Rest)
        {
            foreach (var pax in passengers.Values)
                pax.DoingUntil = null;
        }
        // Order counts are zeroed only on the first Cruise entry after the aircraft has been on
        // the ground.
        if (to == Mode.Cruise && resetOrders)
        {
            resetOrders = false;
            foreach (var pax in passengers.Values)
                pax.Orders = 0;
        }
        // TakeoffLanding drops all user overrides so cabin keys can be written again.
        if (to == Mode.TakeoffLanding)
            overrides.Clear();
        if (to == Mode.TakeoffLanding)
        {
            // Removing cues with this prefix may empty the queue; only then is cueFreeAt pulled
            // back to now, so new cues are not held behind removed ones.
            if (cueQueue.RemoveAll(q => q.Cue.StartsWith(StringTable.GetString3681())) > 0 && cueQueue.Count == 0)
                cueFreeAt = wallNow;
        }
    }

    /// <summary>
    /// Syncs passengers with occupied stations every frame. A new passenger gets an Appetite
    /// between 0.5 and 1, a random trait, a 30% chance of SunSensitive and a 35% chance of
    /// LikesTheView.
    /// </summary>
    private void TrackBoarding(AircraftState state, Mode mode)
    {
        if (state.OnGround)
            resetOrders = true;
        var first = firstUpdate;
        firstUpdate = false;
        // Starting in the air marks the service dirty, so the first non-Cruise or meals-off pass
        // of UpdateMealService clears all slots.
        if (first && !state.OnGround)
            serviceDirty = true;
        for (int station = MinStation; station <= MaxStation; station++)
        {
            var seated = state[StringTable.LoadString559() + station] >= SeatedThreshold;
            if (seated && !passengers.ContainsKey(station))
            {
                var pax = new Passenger
                {
                    Station = station,
                    Appetite = 0.5 + random.NextDouble() * 0.5,
                    Trait = Traits[random.Next(Traits.Length)],
                    SunSensitive = random.NextDouble() < 0.3,
                    LikesTheView = random.NextDouble() < 0.35
                };
                // Only a passenger who appears during Cruise gets an order time here; others get
                // one when OnModeChanged enters Cruise.
                if (mode == Mode.Cruise)
                    pax.NextOrderAt = now + FirstOrderDelay();
                passengers[station] = pax;
                // Boarding cues are skipped on the first frame so a cabin that is already full
                // does not set off one cue per seat.
                if (mode == Mode.Boarding && Settings.BoardingSounds && !first)
                {
                    cueLog.Add(StringTable.LoadString560());
                    eventLog.Add(StringTable.LoadString561() + pax.Seat + StringTable.LoadString562()
                                 + pax.Section + StringTable.LoadString133());
                }
            }
            else if (!seated && passengers.TryGetValue(station, out var gone))
            {
                passengers.Remove(station);
                if (mode == Mode.Boarding && Settings.BoardingSounds)
                {
                    cueLog.Add(StringTable.LoadString563());
                    eventLog.Add(StringTable.LoadString564() + gone.Seat);
                }
            }
        }
    }

    /// <summary>
    /// The first sign is sent only when the mode changes, as 1 in Cruise or Rest and 0 otherwise.
    /// The second sign follows whether a state value exceeds 50 and is sent only when that result
    /// changes.
    /// </summary>
    private void UpdateSigns(AircraftState state, Mode mode)
    {
        if (mode != lastSignMode)
        {
            Send(StringTable.LoadString565(), mode is Mode.Cruise or Mode.Rest ? 1 : 0);
            lastSignMode = mode;
        }
        var second = state[StringTable.LoadString566()] > 50;
        if (lastSecondSign != second)
        {
            Send(StringTable.LoadString567(), second ? 1 : 0);
            lastSecondSign = second;
        }
    }

    /// <summary>
    /// Runs a four-step visit on one randomly chosen door: open for 5 to 8 s, close with a cue for
    /// 60 to 180 s, play cues and reopen, then close after 5 to 8 s and schedule the next visit 12
    /// to 30 minutes times Pace later. Leaving Cruise or Rest, a true call-button check or an empty
    /// cabin ends any visit and clears the schedule.
    /// </summary>
    private void UpdateLavatory(AircraftState state, Mode mode)
    {
        if (!(mode is Mode.Cruise or Mode.Rest) || CabinCallService.IsCallButtonPressed(state) || passengers.Count == 0)
        {
            EndLavatoryVisit();
            nextLavatoryAt = null;
            return;
        }
        nextLavatoryAt ??= now + Minutes(12 * Pace, 30 * Pace);
        if (lavatoryVisit is not { } visit)
        {
            if (now < nextLavatoryAt)
                return;
            var newDoor = random.Next(2) == 0 ? StringTable.LoadString569() : StringTable.LoadString568();
            Send(newDoor, 1);
            lavatoryVisit = (newDoor, 1, now + Seconds(5, 8));
            eventLog.Add(StringTable.LoadString570()
                         + (newDoor == StringTable.LoadString569() ? StringTable.LoadString572() : StringTable.LoadString571())
                         + StringTable.LoadString573());
            return;
        }
        var (door, step, at) = visit;
        if (now < at)
            return;
        switch (step)
        {
            case 1:
                Send(door, 0);
                QueueCue(0, StringTable.LoadString574());
                lavatoryVisit = (door, 2, now + Seconds(60, 180));
                return;
            case 2:
                // The longer cue plays at most once per ten minutes; when it does, step 3 waits 11
                // to 14 s instead of 6 to 10 s.
                var longCue = lastLongLavCueAt is not TimeSpan last || now - last > TimeSpan.FromMinutes(10);
                if (longCue)
                {
                    QueueCue(0, StringTable.LoadString575());
                    lastLongLavCueAt = now;
                }
                QueueCue(0, StringTable.LoadString576());
                lavatoryVisit = (door, 3, now + Seconds(longCue ? 11 : 6, longCue ? 14 : 10));
                return;
            case 3:
                QueueCue(0, StringTable.LoadString577());
                Send(door, 1);
                lavatoryVisit = (door, 4, now + Seconds(5, 8));
                return;
            default:
                Send(door, 0);
                lavatoryVisit = null;
                nextLavatoryAt = now + Minutes(12 * Pace, 30 * Pace);
                return;
        }
    }

    /// <summary>
    /// Sends 0 to the visit's door and forgets the visit; with no active visit it does nothing, so
    /// callers may call it every frame.
    /// </summary>
    private void EndLavatoryVisit()
    {
        if (lavatoryVisit is { } visit)
        {
            Send(visit.Door, 0);
            lavatoryVisit = null;
        }
    }

    /// <summary>
    /// Drives the three service slots, which move from status 0 (free) to 1 (ordered) to 2 (served)
    /// and back to 0.
    /// </summary>
    private void UpdateMealService(AircraftState state, Mode mode, double localHour)
    {
        // When Meals equals the string tested here, the same value NeedsRestock treats as no
        // service, slots are cleared until ClearAllSlots finds every one empty. clearPending
        // carries an unfinished clear into later frames because touched slots are skipped.
        if (Settings.Meals == StringTable.LoadString165())
        {
            if (serviceDirty || clearPending || serviceSlots.Count > 0)
            {
                clearPending = !ClearAllSlots(state);
                if (!clearPending)
                    serviceSlots.Clear();
            }
            serviceDirty = false;
            return;
        }
        // Outside Cruise, or with the call-button check true, slots are cleared only if something
        // may have been placed since the last clear. Unlike the branch above, serviceSlots is kept
        // here.
        if (mode != Mode.Cruise || CabinCallService.IsCallButtonPressed(state))
        {
            if (serviceDirty || clearPending)
                clearPending = !ClearAllSlots(state);
            serviceDirty = false;
            return;
        }
        // In Cruise the service is marked dirty, so a later exit clears whatever this pass leaves
        // in the slots.
        serviceDirty = true;
        clearPending = false;

        // Status 1: on first sight, a due time 60 to 150 s out and the slot's current items are
        // recorded, and the tray is served once due. Status 2: the slot is cleared at its recorded
        // time, or a served slot with no record is adopted with a 20 to 40 minute clear time. Any
        // other status forgets the slot.
        foreach (var slot in ServiceSlots)
        {
            if (RecentlyTouched(slot))
                continue;
            var status = (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578())));
            if (status == 1)
            {
                if (!serviceSlots.TryGetValue(slot, out var entry))
                {
                    entry = (now + Seconds(60, 150), null, false,
                        (int)Read(state, ComposeKey(slot, StringTable.LoadString579())),
                        (int)Read(state, ComposeKey(slot, StringTable.LoadString580())));
                    serviceSlots[slot] = entry;
                }
                if (entry.ClearAt == null && now >= entry.DueAt)
                    ServeSlot(state, slot, entry.Food == 0);
            }
            else if (status == 2)
            {
                if (serviceSlots.TryGetValue(slot, out var served) && served.ClearAt is TimeSpan clearAt && now >= clearAt)
                {
                    ClearSlot(slot, StringTable.LoadString71());
                    continue;
                }
                if (!serviceSlots.ContainsKey(slot))
                    serviceSlots[slot] = (now, now + Minutes(20, 40), false, 0, 0);
            }
            else
            {
                serviceSlots.Remove(slot);
            }
        }

        // At most one new order per 3 minutes times Pace across the whole cabin.
        if (lastOrderAt is TimeSpan lastOrder && now - lastOrder < TimeSpan.FromMinutes(3 * Pace))
            return;

        // A slot is free when it was not touched in the last 5 s, reads status 0 and has no record
        // here.
        var freeSlots = ServiceSlots
            .Where(slot => !RecentlyTouched(slot)
                           && (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578()))) == 0
                           && !serviceSlots.ContainsKey(slot))
            .ToHashSet();
        // Picks the passenger with the earliest due order among those under the cap and whose
        // section slot is free. The cap is OrdersEach clamped to 1 to 3, e.g. an OrdersEach of 5
        // allows 3 orders.
        var next = passengers.Values
            .Where(p => p.Orders < Math.Clamp(Settings.OrdersEach, 1, 3)
                        && p.NextOrderAt is TimeSpan due && now >= due
                        && freeSlots.Contains(p.Slot))
            .OrderBy(p => p.NextOrderAt)
            .FirstOrDefault();
        if (next == null)
            return;
        PlaceOrder(state, next, localHour);
    }

    /// <summary>
    /// Hours are half-open ranges: 5 to 10.5 Breakfast, 10.5 to 14.5 Lunch, 14.5 to 18 Afternoon,
    /// 18 to 22.5 Dinner. Every other value, including negative or above 24, is Night.
    /// </summary>
    private static Period PeriodFor(double hour)
    {
        if (hour >= 5 && hour < 10.5) return Period.Breakfast;
        if (hour >= 10.5 && hour < 14.5) return Period.Lunch;
        if (hour >= 14.5 && hour < 18) return Period.Afternoon;
        if (hour >= 18 && hour < 22.5) return Period.Dinner;
        return Period.Night;
    }

    /// <summary>
    /// An item can be served when its bit in the unavailable mask is clear (item 1 is bit 0) and,
    /// unless stock is ignored, its stock value is below 2. E.g. a mask of 5 (binary 101) blocks
    /// items 1 and 3; a negative mask counts as 0.
    /// </summary>
    public static bool CanServe(AircraftState state, bool food, int item, bool ignoreStock = false)
        => (((int)Math.Max(0, Read(state, food ? StringTable.LoadString582() : StringTable.LoadString581())) >> (item - 1)) & 1) == 0
           && (ignoreStock || Read(state, ComposeSlotKey(food, item)) < 2);

    /// <summary>
    /// Tries the period's preferred items first, then all items 1 to 12, and returns 0 when nothing
    /// can be served.
    /// </summary>
    private int PickItem(AircraftState state, bool food, int[] preferred)
    {
        var options = preferred
            .Where(item => CanServe(state, food, item, Settings.UnlimitedStock))
            .ToList();
        if (options.Count == 0)
        {
            options = Enumerable.Range(1, 12)
                .Where(item => CanServe(state, food, item, Settings.UnlimitedStock))
                .ToList();
        }
        return options.Count != 0 ? options[random.Next(options.Count)] : 0;
    }

    private void PlaceOrder(AircraftState state, Passenger pax, double localHour)
    {
        // A repeat order uses the Afternoon menu and a flat 35% food chance. A first order uses
        // the local-hour period and its chance times Appetite, e.g. Lunch 0.9 × 0.6 = 54%. The
        // Meals value tested here removes food entirely.
        var period = pax.Orders > 0 ? Period.Afternoon : PeriodFor(localHour);
        var menu = mealMenus[period];
        var foodChance = Settings.Meals == StringTable.LoadString583() ? 0 : pax.Orders > 0 ? 0.35 : menu.FoodChance * pax.Appetite;
        var food = random.NextDouble() < foodChance ? PickItem(state, true, menu.Foods) : 0;
        // A drink is always sought when there is no food, and with a 90% chance alongside food.
        var drink = food == 0 || random.NextDouble() < 0.9 ? PickItem(state, false, menu.Drinks) : 0;
        pax.NextOrderAt = now + Minutes(25 * Pace, 60 * Pace);
        // With nothing available, the passenger's count is set to 3, which meets every possible
        // cap, so they are not picked again until counts are reset; their next order time has
        // already been pushed out.
        if (food == 0 && drink == 0)
        {
            pax.Orders = 3;
            eventLog.Add(StringTable.LoadString584() + pax.Seat + StringTable.LoadString585());
            return;
        }
        pax.Orders++;
        // The new sequence is one above the current value, with a floor of 100, so the first one
        // is 101.
        var sequence = (int)Math.Max(100, Read(state, StringTable.LoadString358())) + 1;
        // Stock rises by one per ordered item, and CanServe blocks an item at 2. ReadStock returns
        // our own write for 5 s, so two orders close together build on each other's increment.
        if (food > 0 && !Settings.UnlimitedStock)
            WriteStock(ComposeSlotKey(true, food), ReadStock(state, ComposeSlotKey(true, food)) + 1);
        if (drink > 0 && !Settings.UnlimitedStock)
            WriteStock(ComposeSlotKey(false, drink), ReadStock(state, ComposeSlotKey(false, drink)) + 1);
        // Writes the sequence and order fields first and the status and notify flag last. The slot
        // record, the touch time and lastOrderAt are set in the same frame, so the status loop
        // does not re-adopt this order.
        Send(StringTable.LoadString358(), sequence);
        Send(ComposeKey(pax.Slot, StringTable.LoadString579()), food);
        Send(ComposeKey(pax.Slot, StringTable.LoadString580()), drink);
        Send(ComposeKey(pax.Slot, StringTable.LoadString586()), 0);
        Send(ComposeKey(pax.Slot, StringTable.LoadString587()), sequence);
        Send(ComposeKey(pax.Slot, StringTable.LoadString588()),
            state.Has(StringTable.LoadString589()) ? state[StringTable.LoadString589()] : 0);
        Send(ComposeKey(pax.Slot, StringTable.LoadString578()), 1);
        Send(ComposeKey(pax.Slot, StringTable.LoadString557()), 1);
        slotFlagClearAt[pax.Slot] = now + Seconds(5, 10);
        serviceSlots[pax.Slot] = (now + Seconds(60, 150), null, true, food, drink);
        slotTouchedAt[pax.Slot] = wallNow;
        lastOrderAt = now;

        // Order cues start 20 to 45 s out. A drink in DrinkOnlySlots adds two cues and pushes the
        // food cues 11 s later, e.g. a delay of 30 gives drink cues at 30 and 37 and food cues at
        // 41, 43 and 44.5, before QueueCue's spacing.
        var delay = 20 + random.NextDouble() * 25;
        if (drink > 0 && DrinkOnlySlots.Contains(drink))
        {
            QueueCue(delay, StringTable.LoadString590());
            QueueCue(delay + 7, StringTable.LoadString591());
            delay += 11;
        }
        if (food > 0 && FullMealStations.Contains(food))
        {
            QueueCue(delay, StringTable.LoadString592());
            QueueCue(delay + 2, StringTable.LoadString593());
            QueueCue(delay + 3.5, StringTable.LoadString594());
        }
        eventLog.Add(StringTable.LoadString584() + pax.Seat + StringTable.LoadString562() + pax.Section
                     + StringTable.LoadString595() + sequence + StringTable.LoadString596() + food
                     + StringTable.LoadString597() + drink);
    }

    /// <summary>
    /// Copies the ordered fields into the served fields, sets status 2, queues serving cues,
    /// schedules clearing 8 to 20 minutes out for a tray without food or 20 to 40 minutes with
    /// food, and opens the section's tables.
    /// </summary>
    private void ServeSlot(AircraftState state, int slot, bool noFood)
    {
        Send(ComposeKey(slot, StringTable.LoadString553()), Read(state, ComposeKey(slot, StringTable.LoadString579())));
        Send(ComposeKey(slot, StringTable.LoadString552()), Read(state, ComposeKey(slot, StringTable.LoadString580())));
        Send(ComposeKey(slot, StringTable.LoadString598()), Read(state, ComposeKey(slot, StringTable.LoadString586())));
        Send(ComposeKey(slot, StringTable.LoadString578()), 2);
        var drink = (int)Read(state, ComposeKey(slot, StringTable.LoadString580()));
        var delay = 0d;
        // A drink outside DrinkOnlySlots queues two or three cues and moves the food cue after
        // them, e.g. a drink in ExtraCourseSlots puts the food cue 8 s after the first drink cue.
        if (drink > 0 && !DrinkOnlySlots.Contains(drink))
        {
            if (ExtraCourseSlots.Contains(drink))
            {
                QueueCue(delay, StringTable.LoadString599());
                delay += 1.5;
            }
            QueueCue(delay, StringTable.LoadString600());
            delay += 3;
            QueueCue(delay, StringTable.LoadString601());
            delay += 3.5;
        }
        if (!noFood)
            QueueCue(delay, StringTable.LoadString602());

        // The caller serves only slots it has just found in serviceSlots, so the record exists
        // here.
        var entry = serviceSlots[slot];
        entry.ClearAt = now + (noFood ? Minutes(8, 20) : Minutes(20, 40));
        serviceSlots[slot] = entry;
        slotTouchedAt[slot] = wallNow;

        // The section letter is read from a StringTable string at index slot minus 2, so slot 2
        // takes its first character.
        var section = StringTable.LoadString603()[slot - SlotOffset];
        foreach (var name in SectionKeys(section))
        {
            var key = PrefixedKey(name);
            // A table that SetManaged did not send but that was already written open is still
            // recorded in tablesOut, so the close logic later treats it as opened for service.
            if (SetManaged(key, 1))
            {
                tablesOut.Add(key);
                eventLog.Add(StringTable.LoadString604() + name.Replace('_', ' ') + StringTable.LoadString605());
            }
            else if (written.TryGetValue(key, out var value) && value > 0.5)
            {
                tablesOut.Add(key);
            }
        }
        eventLog.Add(StringTable.LoadString606() + section + StringTable.LoadString607());
    }

    /// <summary>
    /// Zeroes eight slot fields and then the status, forgets the record and marks the slot touched,
    /// so it is not acted on for 5 seconds while the zeros take effect.
    /// </summary>
    private void ClearSlot(int slot, string reason)
    {
        foreach (var suffix in new[]
                 {
                     StringTable.LoadString553(), StringTable.LoadString552(), StringTable.LoadString598(),
                     StringTable.LoadString579(), StringTable.LoadString580(), StringTable.LoadString586(),
                     StringTable.LoadString587(), StringTable.LoadString588()
                 })
        {
            Send(ComposeKey(slot, suffix), 0);
        }
        Send(ComposeKey(slot, StringTable.LoadString578()), 0);
        serviceSlots.Remove(slot);
        slotTouchedAt[slot] = wallNow;
        eventLog.Add(StringTable.LoadString608() + StringTable.LoadString603()[slot - SlotOffset]
                     + StringTable.LoadString609() + reason);
    }

    /// <summary>
    /// Returns true only when every slot read status 0 in this pass; touched slots count as not
    /// cleared and are retried on a later frame. An order placed here that was never served returns
    /// its stock increment, floored at 0, before the slot is cleared.
    /// </summary>
    private bool ClearAllSlots(AircraftState state)
    {
        var cleared = true;
        foreach (var slot in ServiceSlots)
        {
            if (RecentlyTouched(slot))
            {
                cleared = false;
                continue;
            }
            var status = (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578())));
            if (status == 0)
            {
                serviceSlots.Remove(slot);
                continue;
            }
            if (status == 1 && serviceSlots.TryGetValue(slot, out var entry) && entry.Ordered && !Settings.UnlimitedStock)
            {
                if (entry.Food > 0)
                    WriteStock(ComposeSlotKey(true, entry.Food),
                        Math.Max(0, ReadStock(state, ComposeSlotKey(true, entry.Food)) - 1));
                if (entry.Drink > 0)
                    WriteStock(ComposeSlotKey(false, entry.Drink),
                        Math.Max(0, ReadStock(state, ComposeSlotKey(false, entry.Drink)) - 1));
            }
            ClearSlot(slot, status == 1 ? StringTable.LoadString611() : StringTable.LoadString610());
            cleared = false;
        }
        return cleared;
    }

    /// <summary>
    /// Out-of-range numbers clamp to 1 to 10, e.g. 0 takes seat 1's rows and 12 takes seat 10's.
    /// </summary>
    public static int[] SeatsForZone(int zone) => zoneSeats[Math.Clamp(zone, 1, 10) - 1];

    public static int ZoneMealId(int zone) => zoneMealIds[Math.Clamp(zone, 1, 10) - 1];

    public static string RowLabel(int row)
        => StringTable.LoadString612() + row + StringTable.LoadString613();

    public static string StationLabel(int station)
        => StringTable.LoadString614() + station;

    public static string PrefixedKey(string name)
        => StringTable.LoadString615() + name + StringTable.LoadString613();

    /// <summary>
    /// Section A has two table keys and B has one; any other character, C included, falls back to a
    /// single default key.
    /// </summary>
    public static string[] SectionKeys(char section)
    {
        switch (section)
        {
            case 'B':
                return new[] { StringTable.LoadString617() };
            case 'A':
                return new[] { StringTable.LoadString618(), StringTable.LoadString619() };
        }
        return new[] { StringTable.LoadString616() };
    }

    /// <summary>
    /// Seats 1 to 2 and 3 to 4 map to A's two table keys, 5 to 8 to B's, and the rest to the
    /// default, matching SectionKeys so wantsTable can find a passenger's own table.
    /// </summary>
    public static string SeatGroupName(int seat)
    {
        if (seat is 1 or 2) return StringTable.LoadString619();
        if (seat is 3 or 4) return StringTable.LoadString618();
        return seat >= 5 && seat <= 8 ? StringTable.LoadString617() : StringTable.LoadString616();
    }

    /// <summary>
    /// Schedules a cue at now plus the delay or when the previous cue ends, whichever is later,
    /// then moves cueFreeAt past its duration plus 0.3 s. E.g. two zero-delay 1 s cues at time t
    /// land at t and t+1.3.
    /// </summary>
    private void QueueCue(double delaySeconds, string cue)
    {
        var at = Later(wallNow + TimeSpan.FromSeconds(delaySeconds), cueFreeAt);
        cueQueue.Add((at, cue));
        cueFreeAt = at + TimeSpan.FromSeconds(cueDurations.GetValueOrDefault(cue, 2.5) + 0.3);
    }

    private static TimeSpan Later(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Outside Cruise and Rest, everyone is set to the default activity. Aloft, an expired
    /// passenger gets the activity picked by restChance if it is their trait, or with 60% in Rest,
    /// 30% with isWarm and 8% otherwise; failing that, their trait at 70% or the default. Each
    /// choice lasts 15 to 60 minutes times Pace.
    /// </summary>
    private void UpdateActivities(AircraftState state, Mode mode)
    {
        var isWarm = state[StringTable.LoadString558()] >= 2.5;
        var aloft = mode is Mode.Cruise or Mode.Rest;
        foreach (var pax in passengers.Values)
        {
            if (!aloft)
            {
                pax.Doing = StringTable.LoadString620();
                pax.DoingUntil = null;
                continue;
            }
            if (pax.DoingUntil is TimeSpan until && now < until)
                continue;
            var restChance = mode == Mode.Rest ? 0.6 : isWarm ? 0.3 : 0.08;
            pax.Doing = pax.Trait == StringTable.LoadString621() || random.NextDouble() < restChance
                ? StringTable.LoadString621()
                : random.NextDouble() < 0.7 ? pax.Trait : StringTable.LoadString620();
            pax.DoingUntil = now + Minutes(15 * Pace, 60 * Pace);
        }
    }

    /// <summary>
    /// Hands written keys containing filter back by sending value where it differs, then forgets
    /// them; overridden keys are left as they are.
    /// </summary>
    private void ReleaseKeys(AircraftState state, string filter, double value, bool skipServed = false)
    {
        var blocked = skipServed
                      && (Read(state, StringTable.LoadString622()) > 0.5 || Read(state, StringTable.LoadString355()) > 0.5);
        foreach (var key in written.Keys.Where(k => k.Contains(filter) && !overrides.ContainsKey(k)).ToList())
        {
            // With skipServed, tables in a served section stay, and while either blocking value is
            // set, a table still up in the state stays as well.
            if (skipServed)
            {
                if (blocked && Read(state, key) > 0.5)
                    continue;
                var inServedSection = false;
                foreach (var section in StringTable.LoadString603())
                {
                    var slot = section - 'A' + SlotOffset;
                    var served = serviceSlots.TryGetValue(slot, out var entry) && entry.ClearAt.HasValue
                                 || (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578()))) == 2;
                    if (!served)
                        continue;
                    if (SectionKeys(section).Any(name => PrefixedKey(name) == key))
                    {
                        inServedSection = true;
                        break;
                    }
                }
                if (inServedSection)
                    continue;
            }
            if (Math.Abs(written[key] - value) > 0.01)
                Send(key, value);
            written.Remove(key);
            observed.Remove(key);
        }
    }

    private void UpdateCabinDressing(AircraftState state, Mode mode)
    {
        // Turning a feature off releases its keys once, sending 0 to what was set; the tables
        // release keeps served and blocked tables open.
        if (!Settings.Shades && shadesManaged)
        {
            shadesManaged = false;
            ReleaseKeys(state, StringTable.LoadString623(), 0);
        }
        if (!Settings.LampsOn && lampsManaged)
        {
            lampsManaged = false;
            ReleaseKeys(state, StringTable.LoadString624(), 0);
        }
        if (!Settings.TablesOn && tablesManaged)
        {
            tablesManaged = false;
            ReleaseKeys(state, StringTable.LoadString625(), 0, true);
        }

        // Skips the whole pass when no feature is on and no slot, served status, open table or
        // written table key needs attention.
        var anyWork = Settings.Shades || Settings.LampsOn || Settings.TablesOn
                      || serviceSlots.Values.Any(s => IsSeatStateActive(s))
                      || ServiceSlots.Any(slot => (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578()))) == 2)
                      || tablesOut.Count > 0
                      || written.Keys.Any(k => k.Contains(StringTable.LoadString625()));
        if (!anyWork)
            return;

        if (Settings.Shades)
            shadesManaged = true;
        if (Settings.LampsOn)
            lampsManaged = true;
        if (Settings.TablesOn)
            tablesManaged = true;

        // Overrides expire on the sim clock, 30 minutes after detection.
        foreach (var (key, until) in overrides.ToList())
        {
            if (now >= until)
                overrides.Remove(key);
        }
        // After a mode or layout change, nothing is written or checked until the 12 s settle
        // window ends.
        if (wallNow < settleUntil)
            return;

        // A key written here whose live value differs by more than 0.05, has held for 2 s and was
        // written over 5 s ago is left to the user for 30 minutes. Changes under 0.005 do not
        // restart the hold timer.
        foreach (var (key, value) in written.ToList())
        {
            if (!state.Has(key))
                continue;
            var actual = state[key];
            if (!observed.TryGetValue(key, out var seen) || Math.Abs(seen.Value - actual) > 0.005)
                observed[key] = (actual, wallNow);
            var steady = wallNow - observed[key].Since >= TimeSpan.FromSeconds(2);
            if (Math.Abs(actual - value) > 0.05 && steady
                && wallNow - writtenAt[key] > TimeSpan.FromSeconds(5) && !overrides.ContainsKey(key))
            {
                overrides[key] = now + TimeSpan.FromMinutes(30);
                written.Remove(key);
                eventLog.Add(StringTable.LoadString354() + FriendlyName(key) + StringTable.LoadString626());
            }
        }

        var isWarm = state[StringTable.LoadString558()] >= 2.5;
        var aloft = mode is Mode.Cruise or Mode.Rest;

        // The rest activity wants full shade. The activity tested second wants half with isWarm
        // and full otherwise. In Rest, full shade unless isWarm and the passenger likes the view.
        // Otherwise isWarm gives half or open by view preference, and without it sun-sensitive
        // passengers get half.
        double ShadeLevelFor(Passenger pax)
        {
            if (!aloft)
                return LevelOff;
            if (pax.Doing == StringTable.LoadString621())
                return LevelFull;
            if (pax.Doing == StringTable.LoadString670())
                return isWarm ? LevelHalf : LevelFull;
            if (mode == Mode.Rest)
                return isWarm && pax.LikesTheView ? LevelOff : LevelFull;
            if (isWarm)
                return pax.LikesTheView ? LevelOff : LevelHalf;
            return pax.SunSensitive ? LevelHalf : LevelOff;
        }

        // Sets a row to the highest level wanted by any passenger whose seat maps to it; callers
        // pass only rows of existing passengers' seats, so the set is never empty.
        bool UpdateRowShade(int row)
            => SetManaged(RowLabel(row),
                passengers.Values.Where(p => SeatsForZone(p.Seat).Contains(row)).Max(p => ShadeLevelFor(p)));

        // Only passengers doing one of two activities need a lamp, and only aloft with isWarm, in
        // Rest, or when every one of their rows reads at least 0.95.
        bool NeedsLamp(Passenger pax)
        {
            var needs = aloft && (isWarm || mode == Mode.Rest
                                  || SeatsForZone(pax.Seat).All(row => Read(state, RowLabel(row)) >= 0.95));
            if (needs)
                needs = pax.Doing == StringTable.LoadString642() || pax.Doing == StringTable.LoadString644();
            return needs;
        }

        if (Settings.Shades)
        {
            // Row shades change only when the timer is due. The loop stops after the first
            // passenger whose rows changed, so later passengers wait for the next due time; with
            // no change, the timer stays due and is tried again next frame.
            if (now >= nextShadeLog)
            {
                foreach (var pax in passengers.Values)
                {
                    var level = ShadeLevelFor(pax);
                    if (SeatsForZone(pax.Seat).Where(UpdateRowShade).ToList().Count != 0)
                    {
                        eventLog.Add(StringTable.LoadString584() + pax.Seat + StringTable.LoadString77()
                                     + (level == 0 ? StringTable.LoadString629() : level == 1 ? StringTable.LoadString628() : StringTable.LoadString627())
                                     + StringTable.LoadString630());
                        nextShadeLog = now + (aloft ? Seconds(10 * Pace, 40 * Pace) : Seconds(2, 6));
                        break;
                    }
                }
            }
            // Cabin-wide rows go to 1 in Rest, or with isWarm when anyone is on the rest activity;
            // only a change of that result is logged.
            var down = aloft && (mode == Mode.Rest
                                 || isWarm && passengers.Values.Any(p => p.Doing == StringTable.LoadString621()));
            foreach (var station in ShadeStations)
                SetManaged(RowLabel(station), down ? 1 : 0);
            if (down != cabinShadesDown)
            {
                cabinShadesDown = down;
                eventLog.Add(StringTable.LoadString631() + (down ? StringTable.LoadString633() : StringTable.LoadString632()));
            }
        }

        // Lamps are grouped by ZoneMealId, so one write covers all passengers sharing a station;
        // each sent change queues a short cue and a log entry.
        if (Settings.LampsOn)
        {
            foreach (var group in passengers.Values.GroupBy(p => ZoneMealId(p.Seat)))
            {
                var on = group.Any(p => NeedsLamp(p));
                if (SetManaged(StationLabel(group.Key), on ? 1 : 0))
                {
                    QueueCue(0, StringTable.LoadString634());
                    eventLog.Add(StringTable.LoadString635()
                                 + string.Join(StringTable.LoadString636(), group.Select(p => p.Seat))
                                 + StringTable.LoadString77()
                                 + (on ? StringTable.LoadString260() : StringTable.LoadString165()));
                }
            }
        }

        // Either blocking value keeps tables that are up in the state from being closed.
        var tablesBlocked = Read(state, StringTable.LoadString622()) > 0.5 || Read(state, StringTable.LoadString355()) > 0.5;
        foreach (var section in StringTable.LoadString603())
        {
            var inSection = passengers.Values.Where(p => p.Section == section).ToList();
            var slot = section - 'A' + SlotOffset;
            var served = serviceSlots.TryGetValue(slot, out var entry) && entry.ClearAt.HasValue
                         || (int)Math.Round(Read(state, ComposeKey(slot, StringTable.LoadString578()))) == 2;
            foreach (var name in SectionKeys(section))
            {
                var wantsTable = Settings.TablesOn
                                 && inSection.Any(p => p.Doing == StringTable.LoadString644() && SeatGroupName(p.Seat) == name);
                // A table opens for a served section outside TakeoffLanding, or aloft when a
                // passenger in its seat group wants it. It is written only when tables are
                // managed, the section is served and open, or it was open before, so other tables
                // stay the user's.
                var open = (mode != Mode.TakeoffLanding && served) || (aloft && inSection.Count > 0 && wantsTable);
                var key = PrefixedKey(name);
                var wasOpen = tablesOut.Contains(key) || written.TryGetValue(key, out var previous) && previous > 0.5;
                if (Settings.TablesOn || open && served || wasOpen)
                {
                    if (!(!open && tablesBlocked && Read(state, key) > 0.5))
                    {
                        if (SetManaged(key, open ? 1 : 0))
                        {
                            if (open && served)
                                tablesOut.Add(key);
                            else if (!open)
                                tablesOut.Remove(key);
                            eventLog.Add(StringTable.LoadString604() + name.Replace('_', ' ') + StringTable.LoadString77()
                                         + (open ? StringTable.LoadString638() : StringTable.LoadString637()));
                        }
                        else if (open && served && written.TryGetValue(key, out var current) && current > 0.5)
                        {
                            tablesOut.Add(key);
                        }
                        else if (!open && state.Has(key))
                        {
                            tablesOut.Remove(key);
                        }
                    }
                }
            }
        }

        // In TakeoffLanding with tables managed, one specific table key that reads above 0.5 is
        // closed and logged.
        if (mode == Mode.TakeoffLanding && Settings.TablesOn
            && Read(state, PrefixedKey(StringTable.LoadString639())) > 0.5
            && SetManaged(PrefixedKey(StringTable.LoadString639()), 0))
        {
            eventLog.Add(StringTable.LoadString640());
        }
    }

    /// <summary>
    /// Outside Cruise and Rest, or with no passengers, the next noise is deferred 2 to 5 minutes.
    /// Otherwise, every 3 to 8 minutes times Pace one option is picked; in Cruise five general
    /// entries join the activity noises, one listed twice so it is twice as likely. A busy cue
    /// queue skips that turn.
    /// </summary>
    private void UpdateNoises(Mode mode, bool isWarm)
    {
        if (!(mode is Mode.Cruise or Mode.Rest) || passengers.Count == 0)
        {
            nextNoiseAt = now + Minutes(2, 5);
            return;
        }
        if (now < nextNoiseAt)
            return;
        nextNoiseAt = now + Minutes(3 * Pace, 8 * Pace);
        var doing = passengers.Values.Select(p => p.Doing).ToList();
        var options = new List<string>();
        if (doing.Contains(StringTable.LoadString621()) && (isWarm || mode == Mode.Rest))
            options.Add(StringTable.LoadString641());
        if (doing.Contains(StringTable.LoadString642()))
            options.Add(StringTable.LoadString643());
        if (doing.Contains(StringTable.LoadString644()))
            options.Add(StringTable.LoadString645());
        if (mode == Mode.Cruise)
        {
            options.AddRange(new[]
            {
                StringTable.LoadString646(), StringTable.LoadString646(), StringTable.LoadString647(),
                StringTable.LoadString648(), StringTable.LoadString649()
            });
        }
        if (options.Count == 0)
            return;
        if (cueQueue.Count == 0)
            QueueCue(0, options[random.Next(options.Count)]);
    }

    /// <summary>
    /// Returns true only when it actually sends. It refuses overridden keys and keys missing from
    /// the last state, skips values within 0.01 of our last write, and adopts a matching live value
    /// as written without sending.
    /// </summary>
    private bool SetManaged(string key, double value)
    {
        if (overrides.ContainsKey(key))
            return false;
        if (lastState != null && !lastState.Has(key))
            return false;
        if (written.TryGetValue(key, out var current) && Math.Abs(current - value) < 0.01)
            return false;
        if (!written.ContainsKey(key) && lastState != null && lastState.Has(key)
            && Math.Abs(lastState[key] - value) < 0.01)
        {
            written[key] = value;
            writtenAt[key] = wallNow;
            return false;
        }
        Send(key, value);
        written[key] = value;
        writtenAt[key] = wallNow;
        return true;
    }

    private static string FriendlyName(string key)
    {
        if (key.Contains(StringTable.LoadString623())) return StringTable.LoadString652();
        if (key.Contains(StringTable.LoadString624())) return StringTable.LoadString651();
        if (key.Contains(StringTable.LoadString625())) return StringTable.LoadString650();
        return key;
    }

    /// <summary>A seat with an order of ours waiting or a tray served and not yet cleared.</summary>
    private static bool IsSeatStateActive((TimeSpan DueAt, TimeSpan? ClearAt, bool Ordered, int Food, int Drink) slot) => slot.Ordered || slot.ClearAt.HasValue;

    /// <summary>A seat whose meal has been served.</summary>
    private static bool IsArrivedSeatState((TimeSpan DueAt, TimeSpan? ClearAt, bool Ordered, int Food, int Drink) slot) => slot.ClearAt.HasValue;

    /// <summary>
    /// Talk runs only with Talk on, clips loaded, passengers aboard, and in Cruise, Rest or
    /// on-ground Boarding. A context change pushes the next voice clip to at least 20 s away and
    /// reschedules fx 5 to 18 s out.
    /// </summary>
    private void UpdateTalk(AircraftState state, Mode mode)
    {
        var wall = Wall(state);
        var active = Settings.Talk && Clips.Count > 0 && passengers.Count > 0
                     && (mode is Mode.Cruise or Mode.Rest || mode == Mode.Boarding && state.OnGround);
        if (!active)
        {
            talkContext = StringTable.LoadString124();
            return;
        }
        var serving = mode == Mode.Cruise && serviceSlots.Values.Any(s => IsArrivedSeatState(s));
        var context = ModeLabel(mode) + (serving ? StringTable.LoadString653() : StringTable.LoadString124());
        if (context != talkContext)
        {
            talkContext = context;
            if (nextVoiceAt < wall + TimeSpan.FromSeconds(20))
                nextVoiceAt = wall + Seconds(20, 60);
            nextFxAt = wall + Seconds(5, 18);
        }
        // Voice clips wait while a state value is at or above 0.5 and for 15 s after a belt
        // announcement.
        var beltQuiet = Read(state, StringTable.LoadString364()) < 0.5 && wall >= beltQuietUntil;
        if (wall >= voiceBusyUntil && wall >= nextVoiceAt && beltQuiet)
        {
            // Rest and serving each have their own clip kind; otherwise 15% of picks take one kind
            // and 85% another.
            var kind = mode == Mode.Rest
                ? StringTable.LoadString657()
                : serving ? StringTable.LoadString656()
                : random.NextDouble() < 0.15 ? StringTable.LoadString655() : StringTable.LoadString654();
            var clip = PickClip(c => c.Kind == kind);
            if (clip != null)
            {
                channelQueue.Add((CrewPaxAudio.Channel.Voice, clip.Id));
                voiceBusyUntil = wall + TimeSpan.FromSeconds(clip.Seconds + 0.5);
                // Gaps after a clip ends are 120 to 300 s in Rest, 35 to 90 s while serving and 50
                // to 160 s otherwise, each times Pace.
                nextVoiceAt = voiceBusyUntil + (mode == Mode.Rest
                    ? Seconds(120 * Pace, 300 * Pace)
                    : serving ? Seconds(35 * Pace, 90 * Pace) : Seconds(50 * Pace, 160 * Pace));
            }
        }
        // Fx clips play only while a served tray is waiting and the call-button check is false, 5
        // to 18 s apart.
        if (serving && !CabinCallService.IsCallButtonPressed(state) && wall >= fxBusyUntil && wall >= nextFxAt)
        {
            var clip = PickClip(c => c.Kind == StringTable.GetString3683());
            if (clip != null)
            {
                channelQueue.Add((CrewPaxAudio.Channel.Fx, clip.Id));
                fxBusyUntil = wall + TimeSpan.FromSeconds(clip.Seconds + 0.5);
                nextFxAt = fxBusyUntil + Seconds(5, 18);
            }
        }
    }

    /// <summary>
    /// Prefers clips whose id is not among the last 12 picked, falling back to all matches when
    /// every match is recent; returns null only when nothing matches.
    /// </summary>
    private ClipInjector.ClipEntry? PickClip(Func<ClipInjector.ClipEntry, bool> filter)
    {
        var matches = Clips.Where(filter).ToList();
        var fresh = matches.Where(c => !recentClips.Contains(c.Id)).ToList();
        if (fresh.Count > 0)
            matches = fresh;
        if (matches.Count == 0)
            return null;
        var clip = matches[random.Next(matches.Count)];
        recentClips.Add(clip.Id);
        if (recentClips.Count > 12)
            recentClips.RemoveAt(0);
        return clip;
    }

    /// <summary>
    /// Turns changes of the call-button check into one delayed announcement, with the kind suffix
    /// chosen by isWarm or Rest.
    /// </summary>
    private void UpdateBeltAnnouncements(AircraftState state, Mode mode)
    {
        if (!state.Has(StringTable.LoadString658()))
            return;
        var signOn = CabinCallService.IsCallButtonPressed(state);
        var quiet = state[StringTable.LoadString558()] >= 2.5 || mode == Mode.Rest;
        if (state.OnGround)
        {
            pendingBeltCue = null;
            wasAirborne = false;
        }
        else if (aloftSince.HasValue)
        {
            wasAirborne = true;
        }
        // signOffSince marks when the check last turned false, so a quick off-on flicker under 4 s
        // does not announce.
        if (!signOn)
            signOffSince ??= now;

        // Any change cancels a pending cue. Turning on announces only if previously airborne and
        // off for at least 4 s, after 4 to 8 s; turning off announces once aloftSince is set,
        // after 6 to 12 s.
        if (lastSignOn is bool previous && previous != signOn)
        {
            pendingBeltCue = null;
            if (Settings.BeltAnnouncements && passengers.Count > 0 && !state.OnGround)
            {
                var settled = signOffSince is TimeSpan since && now - since >= TimeSpan.FromSeconds(4);
                if (signOn && wasAirborne && settled)
                {
                    pendingBeltCue = (StringTable.LoadString659() + (quiet ? StringTable.LoadString657() : StringTable.LoadString660()),
                        now + Seconds(4, 8));
                }
                else if (!signOn && aloftSince.HasValue)
                {
                    pendingBeltCue = (StringTable.LoadString661() + (quiet ? StringTable.LoadString657() : StringTable.LoadString660()),
                        now + Seconds(6, 12));
                }
            }
        }
        if (signOn)
            signOffSince = null;
        lastSignOn = signOn;

        // Plays when due, when a state value is below 0.5 and when the voice channel is free; talk
        // is then held back 15 s.
        if (pendingBeltCue is { } cue && now >= cue.At
            && Read(state, StringTable.LoadString364()) < 0.5 && wallNow >= voiceBusyUntil)
        {
            beltCueLog.Add(cue.Cue);
            beltQuietUntil = Wall(state) + TimeSpan.FromSeconds(15);
            eventLog.Add(StringTable.LoadString662()
                         + (cue.Cue.Contains(StringTable.LoadString663()) ? StringTable.LoadString260() : StringTable.LoadString165()));
            pendingBeltCue = null;
        }
    }

    /// <summary>
    /// While airborne it stores the last vertical speed; 30 s in the air forgets the previous
    /// landing, so the next one is rated.
    /// </summary>
    private void UpdateLandingReaction(AircraftState state)
    {
        if (!state.OnGround)
        {
            lastVerticalSpeed = state.VerticalSpeed;
            lastAirborneAt = now;
            airborneSince ??= now;
            if (now - airborneSince.Value > TimeSpan.FromSeconds(30))
            {
                touchdownAt = null;
                peakSink = 0;
                landingRated = false;
            }
            return;
        }
        airborneSince = null;
        // Touchdown counts when the last airborne frame was within 3 s and was sinking; it starts
        // an 8 s window.
        var justLanded = lastAirborneAt is TimeSpan lastAir && now - lastAir <= TimeSpan.FromSeconds(3);
        if (touchdownAt == null && !landingRated && justLanded && lastVerticalSpeed < 0)
        {
            touchdownAt = now;
            peakSink = 0;
        }
        if (touchdownAt == null || landingRated)
            return;
        // Only a ground frame right after an airborne one adds to the peak, since the stored speed
        // is zeroed after each ground frame; a bounce adds a new sample.
        if (justLanded)
            peakSink = Math.Max(peakSink, -lastVerticalSpeed);
        lastVerticalSpeed = 0;
        if (now - touchdownAt.Value < TimeSpan.FromSeconds(8))
            return;
        // The landing is rated once, 8 s after touchdown; a peak above the threshold is logged and
        // may get a clip sized to the cabin.
        landingRated = true;
        if (peakSink <= LandingSinkThreshold)
            return;
        eventLog.Add(StringTable.LoadString664() + peakSink.ToString(StringTable.LoadString50()) + StringTable.LoadString665());
        if (!Settings.LandingReaction || !Settings.Talk || passengers.Count == 0)
            return;
        var size = CabinSizeLabel(passengers.Count);
        var clip = PickClip(c => c.Kind == StringTable.GetString3684()
                                 && c.Name.Contains(StringTable.LoadString275() + size + StringTable.LoadString275()));
        if (clip != null)
        {
            channelQueue.Add((CrewPaxAudio.Channel.Voice, clip.Id));
            voiceBusyUntil = Wall(state) + TimeSpan.FromSeconds(clip.Seconds + 0.5);
            eventLog.Add(StringTable.LoadString666() + size + StringTable.LoadString667());
        }
    }

    /// <summary>
    /// Counts clamp to 1 to 4, so 0 passengers maps like 1 and 10 maps like 4.
    /// </summary>
    public static string CabinSizeLabel(int count)
    {
        switch (Math.Clamp(count, 1, 4))
        {
            case 1:
                return StringTable.LoadString201();
            case 2:
                return StringTable.LoadString202();
            case 3:
                return StringTable.LoadString203();
            default:
                return StringTable.LoadString204();
        }
    }

    /// <summary>
    /// True for 5 s after a touch; a touch time after wallNow, as when the wall clock moves back,
    /// does not count.
    /// </summary>
    private bool RecentlyTouched(int slot)
        => slotTouchedAt.TryGetValue(slot, out var at) && wallNow >= at && wallNow - at < TimeSpan.FromSeconds(5);

    /// <summary>
    /// Counts two units per available item and the units left; restock is needed when at most half
    /// remain. E.g. 10 available items give capacity 20, and 10 left is not above half, so it
    /// returns true.
    /// </summary>
    public bool NeedsRestock(AircraftState state)
    {
        if (!Settings.On || Settings.UnlimitedStock || Settings.Meals == StringTable.LoadString165())
            return false;
        int capacity = 0;
        int remaining = 0;
        foreach (var food in new[] { true, false })
        {
            var unavailable = (int)Math.Max(0, Read(state, food ? StringTable.LoadString582() : StringTable.LoadString581()));
            for (int item = 1; item <= 12; item++)
            {
                if (((unavailable >> (item - 1)) & 1) == 0)
                {
                    capacity += 2;
                    remaining += (int)Math.Max(0, 2 - Read(state, ComposeSlotKey(food, item)));
                }
            }
        }
        return capacity > 0 && !(remaining * 2 > capacity);
    }

    /// <summary>
    /// Resets every stock value above 0 and every order count, so passengers can order again.
    /// </summary>
    public void RestockAll(AircraftState state)
    {
        foreach (var food in new[] { true, false })
        {
            for (int item = 1; item <= 12; item++)
            {
                if (ReadStock(state, ComposeSlotKey(food, item)) > 0)
                    WriteStock(ComposeSlotKey(food, item), 0);
            }
        }
        foreach (var pax in passengers.Values)
            pax.Orders = 0;
        eventLog.Add(StringTable.LoadString668());
    }

    /// <summary>
    /// Returns our own write for 5 s after WriteStock and the live state otherwise.
    /// </summary>
    private double ReadStock(AircraftState state, string key)
    {
        if (!stockWrites.TryGetValue(key, out var last) || !(wallNow >= last.At)
            || !(wallNow - last.At < TimeSpan.FromSeconds(5)))
            return Read(state, key);
        return last.Value;
    }

    private void WriteStock(string key, double value)
    {
        Send(key, value);
        stockWrites[key] = (value, wallNow);
    }

    /// <summary>
    /// Records a write as invariant-culture text with the key; nothing is applied here.
    /// </summary>
    private void Send(string key, double value)
    {
        valueLog.Add(value.ToString(StringTable.LoadString669(), CultureInfo.InvariantCulture)
                     + StringTable.LoadString263() + key + StringTable.LoadString133());
    }

    /// <summary>
    /// Missing keys read as 0.
    /// </summary>
    private static double Read(AircraftState state, string key)
        => state.Has(key) ? state[key] : 0;

    /// <summary>
    /// Uniform between min and max, e.g. Minutes(12, 30) yields 12 to just under 30 minutes.
    /// </summary>
    private TimeSpan Minutes(double min, double max)
        => TimeSpan.FromMinutes(min + random.NextDouble() * (max - min));

    private TimeSpan Seconds(double min, double max)
        => TimeSpan.FromSeconds(min + random.NextDouble() * (max - min));

    public sealed record CabinOptions(
        bool On = true,
        string Meals = "full",
        bool Lavatories = true,
        bool UnlimitedStock = false,
        int OrdersEach = 2,
        string FirstOrder = "normal",
        string Lively = "normal",
        bool BoardingSounds = true,
        bool Talk = true,
        bool Shades = true,
        bool Noises = true,
        bool BeltAnnouncements = true,
        bool LandingReaction = true,
        bool? Lamps = null,
        bool? Tables = null)
    {
        /// <summary>
        /// Lamps and Tables default to the Shades setting when left null.
        /// </summary>
        public bool LampsOn => Lamps ?? Shades;

        public bool TablesOn => Tables ?? Shades;
    }

    public sealed class Passenger
    {
        public int Station { get; init; }

        public int Seat => Station - 4;

        /// <summary>
        /// Stations 5 to 8 form section A (seats 1 to 4, slot 2), 9 to 12 section B (seats 5 to 8,
        /// slot 3), and 13 and up section C (slot 4).
        /// </summary>
        public char Section => Station > 8 ? (Station > 12 ? 'C' : 'B') : 'A';

        public int Slot => Section == 'A' ? 2 : Section == 'B' ? 3 : 4;

        public double Appetite { get; init; }

        /// <summary>
        /// Orders placed since the last reset; PlaceOrder sets it to 3 when nothing can be served.
        /// </summary>
        public int Orders { get; set; }

        public TimeSpan? NextOrderAt { get; set; }

        public string Trait { get; init; } = StringTable.LoadString620();

        public bool SunSensitive { get; init; }

        public bool LikesTheView { get; init; }

        /// <summary>
        /// Current activity, replaced by UpdateActivities when DoingUntil has passed or is null.
        /// </summary>
        public string Doing { get; set; } = StringTable.LoadString620();

        public TimeSpan? DoingUntil { get; set; }
    }
}
