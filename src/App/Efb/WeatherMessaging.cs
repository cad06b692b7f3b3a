/*
 * Decides when a freshly loaded aircraft state has settled, raises and clears crew notices, and
 * formats a one-line position status. StateSettler is fed successive AircraftState samples and
 * latches once its conditions have held long enough. CrewNoticeTracker receives bracket-tagged
 * conditions through SetCondition or ObserveCas, then Evaluate is called per sample to add
 * callouts while appending text to Notices and Cleared. StatusFormatter reads a FlightBriefing,
 * and Runway is plain data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Aircraft.CabinSound;
using App.Text;
using ZalmeVex.Core;

namespace App.Efb;

/// <summary>
/// Update expects samples in time order; once Settled it returns true without reading its input
/// until Reset is called.
/// </summary>
public sealed class StateSettler
{
    public const double MaxAltitudeRate = 15000, MinGroundSpeed = 800, MinIas = 500;
    public const double SecondsPerMinute = 60, ToleranceNm = 2;
    public static readonly TimeSpan AirborneSettleTime = TimeSpan.FromSeconds(5), GroundSettleTime = TimeSpan.FromSeconds(3);
    public bool Settled { get; private set; }
    public string? Waiting { get; private set; } = "Loading weather";

    public void Reset() { previous = null; settlingSince = null; Settled = false; Waiting = "Loading weather"; }
    public bool Update(AircraftState now)
    {
        if (Settled) return true;
        // Static means ground speed (the value named by StringTable.LoadString1()) is missing or
        // below MinGroundSpeed, and IAS is missing or below MinIas.
        bool staticOnGround = (!now.HasValidValue(StringTable.LoadString1()) || now.GroundSpeed < MinGroundSpeed)
                           && (!now.HasValidValue("INDICATED AIRSPEED") || now.IndicatedAirspeed < MinIas);
        bool movingSmoothly = true;
        if (previous is { } prior)
        {
            var elapsed = (now.TimeUtc - prior.TimeUtc).TotalSeconds;
            // A zero or negative gap, such as a repeated timestamp, skips both jump checks and so
            // avoids dividing by zero.
            if (elapsed > 0)
            {
                // The altitude change per second is scaled to per minute: 300 ft in 1 s gives
                // 18000, which exceeds 15000 and counts as a jump.
                if (now.HasValidValue("PLANE ALTITUDE") && prior.HasValidValue("PLANE ALTITUDE")
                    && Math.Abs(now.Altitude - prior.Altitude) / elapsed * SecondsPerMinute > MaxAltitudeRate)
                    movingSmoothly = false;
                // The allowed distance grows with speed: at 400 kt over 9 s it is 2 + 1 × 2 = 4
                // nm.
                if (now.HasValidValue("GPS POSITION LAT") && prior.HasValidValue("GPS POSITION LAT")
                    && NavMath.DistanceNm(prior["GPS POSITION LAT"], prior["GPS POSITION LON"], now["GPS POSITION LAT"], now["GPS POSITION LON"])
                        > ToleranceNm + Math.Max(0, now.GroundSpeed) * elapsed / 3600.0 * ToleranceNm)
                    movingSmoothly = false;
            }
        }
        bool airborne = !now.OnGround;
        bool parkingBrake = now.GetRoundedValue("BRAKE PARKING INDICATOR").GetValueOrDefault() == 2;
        bool enoughSpeed = !now.HasValidValue("INDICATED AIRSPEED") || now.IndicatedAirspeed >= 60;
        // Because && binds tighter than ||, this is true on the ground; airborne it needs parking
        // brake indicator 2 and IAS of at least 60 or no IAS.
        bool groundStationary = !airborne || parkingBrake && enoughSpeed;
        if (staticOnGround && movingSmoothly && groundStationary)
        {
            // Holds the first sample time at which all conditions were met; any failing sample
            // clears it, so the settle time must pass without a break.
            settlingSince ??= now.TimeUtc;
            if (now.TimeUtc - settlingSince.Value >= (airborne ? AirborneSettleTime : GroundSettleTime))
            { Settled = true; Waiting = null; }
        }
        else settlingSince = null;
        // Chooses the waiting text, which only changes while airborne.
        if (!Settled) Waiting = airborne && !parkingBrake ? "Waiting for brake setting" : airborne && !enoughSpeed ? "Waiting for low speed" : "Loading weather";
        // Stored on every unsettled call so the next sample is compared with this one.
        previous = now;
        return Settled;
    }

    private AircraftState? previous;
    private TimeSpan? settlingSince;
}

/// <summary>
/// The shown code only adds to Notices and Cleared; callers read them.
/// </summary>
public sealed class CrewNoticeTracker
{
    public static readonly TimeSpan ConditionDelay = TimeSpan.FromSeconds(10);
    public const string DestinationMismatchNotice = "Check the destination. The FMS and our plan don't agree.";
    public const string SpeedLabel = "Speed", EmergencyPowerNotice = "Emergency power only.", ResumeNotice = "Picking up where we left off.";
    public const string FmsDestinationPrefix = "The FMS destination is ", LowSpeedPrefix = "Speed low: ", EmergencyPowerLabel = "Emergency power only";
    public const double HighAltitudeFt = 25000, SlowIas = 200;
    public List<string> Notices { get; } = new(); public List<string> Cleared { get; } = new();
    private readonly HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);
    public string? FlightDestination { get; set; }
    public void ObserveCas(string message, bool shown) => SetCondition(message, shown);
    public bool EmergencyPowerOnly => _active.Contains("EmergencyPowerOnly");
    private TimeSpan? _slowSince; private bool _slowAnnounced, _emergencyPowerAnnounced;
    private string? _destinationNotice;

    public void SetCondition(string notice, bool active)
    {
        // Only a leading bracket tag is kept, so "[EmergencyPowerOnly] ..." turns on
        // EmergencyPowerOnly; text without a tag is ignored.
        var match = Regex.Match(notice, @"^\s*\[([^\]]+)\]");
        if (!match.Success) return;
        if (active) _active.Add(match.Groups[1].Value); else _active.Remove(match.Groups[1].Value);
    }
    public List<CalloutMessage> Evaluate(AircraftState fs, FlightPhase phase, string? planDest, string? fmsDest, bool pushback = false)
    {
        var msgs = new List<CalloutMessage>();
        // Empty destinations become null and both are upper-cased, so a mismatch needs two known
        // values that differ.
        string? plan = planDest is { Length: > 0 } p ? p.ToUpperInvariant() : null;
        string? live = fmsDest is { Length: > 0 } f ? f.ToUpperInvariant() : null;
        if (!pushback && plan != null && live != null && plan != live)
        {
            Say($"{DestinationMismatchNotice} {live} vs company plan to {plan}.", live + StringTable.LoadString238() + plan);
        }
        else if (!fs.OnGround && !pushback)
        {
            // In flight the FMS value wins; the first one seen is stored, and a later change is
            // announced once.
            var arrival = live ?? plan;
            if (arrival != null)
            {
                if (FlightDestination == null) FlightDestination = arrival;
                else if (FlightDestination != arrival)
                {
                    Say($"{FmsDestinationPrefix}{arrival}, was {FlightDestination}. Company loadsheet has been updated.",
                        StringTable.FmsDestinationUpdated() + arrival);
                    FlightDestination = arrival;
                }
            }
        }
        // Parked or unknown on the ground starts a fresh flight for destination tracking.
        if (fs.OnGround && (phase == FlightPhase.Unknown || phase == FlightPhase.Parked)) FlightDestination = null;
        // After 10 s continuously below 200 kt above 25000 ft, a callout is made once. The state
        // resets only at 210 kt or more, or with no IAS, so 200–209 kt keeps it.
        if (!fs.OnGround && phase is FlightPhase.Climbing or FlightPhase.Cruise or FlightPhase.Descent && fs.Altitude > HighAltitudeFt && fs.HasValidValue("INDICATED AIRSPEED") && fs.IndicatedAirspeed < SlowIas)
        {
            _slowSince ??= fs.TimeUtc;
            if (!_slowAnnounced && fs.TimeUtc - _slowSince.Value >= ConditionDelay)
            {
                _slowAnnounced = true;
                msgs.Add(new CalloutMessage(fs.TimeUtc, Speaker.FirstOfficer, "Speed", StringTable.LowSpeedBlurb()));
                Notices.Add($"{LowSpeedPrefix}{fs.IndicatedAirspeed:F0} kt below {fs.Altitude:F0} ft.");
            }
        }
        else if (!fs.HasValidValue("INDICATED AIRSPEED") || fs.IndicatedAirspeed >= 210) { _slowSince = null; if (_slowAnnounced) { _slowAnnounced = false; Cleared.Add(LowSpeedPrefix); } }
        // Announced once per airborne stretch; landing or clearing the condition resets the flag
        // and records the clearance.
        if (EmergencyPowerOnly && !fs.OnGround)
        {
            if (!_emergencyPowerAnnounced)
            {
                _emergencyPowerAnnounced = true;
                msgs.Add(new CalloutMessage(fs.TimeUtc, Speaker.FirstOfficer, EmergencyPowerLabel, StringTable.EmergencyPowerBlurb()));
                Notices.Add("Emergency power only.");
            }
        }
        else if (_emergencyPowerAnnounced) { _emergencyPowerAnnounced = false; Cleared.Add(EmergencyPowerNotice); }

        return msgs;

        // Skips a destination notice whose display text matches the last one said, so the same
        // difference is not repeated each sample.
        void Say(string englishNotice, string displayNotice)
        {
            if (_destinationNotice == displayNotice) return;
            _destinationNotice = displayNotice;
            msgs.Add(new CalloutMessage(fs.TimeUtc, Speaker.FirstOfficer, "FMS DESTINATION CHANGED", StringTable.LoadsheetBlurb()));
            Cleared.Add(DestinationMismatchNotice); Notices.Add(englishNotice);
        }
    }
}

public static class StatusFormatter
{
    public const double ScaleFactor = 10;
    public static readonly TimeSpan DayLength = TimeSpan.FromHours(24);
    /// <summary>
    /// At 18000 ft or above altitude shows as a flight level: 35040 gives FL350; below that, 12345
    /// gives 12,300 ft.
    /// </summary>
    public static string DescribeStatus(FlightBriefing briefing)
    {
        var lines = new List<string> { FormatCoordinate(briefing.Lat, StringTable.NorthMark(), StringTable.SouthMark(), "00") + StringTable.LoadString77() + FormatCoordinate(briefing.Lon, StringTable.EastMark(), StringTable.WestMark(), "000") };
        if (briefing.IndicatedAltitudeFt is { } a) lines.Add(a >= 18000 ? $"FL{System.Math.Round(a / 100):000}" : $"{System.Math.Round(a / 100) * 100:N0} ft");
        if (briefing.IndicatedAirspeedKt is { } i) lines.Add($"{i:F0}{StringTable.LoadString51()}");
        // A double modulo keeps negative headings in range: -5 becomes 355 and 360 becomes 000.
        if (briefing.MagneticHeading is { } h) lines.Add($"{StringTable.HeadingPrefix()}{(System.Math.Round(h) % 360 + 360) % 360:000}");
        if (briefing.FuelLb is { } f) lines.Add($"{StringTable.FuelPrefix()}{f:N0}lb fuel");
        return string.Join(StringTable.LoadString62(), lines);
    }

    internal static string FormatCoordinate(double deg, string pos, string neg, string wholeFmt)
    {
        // The sign picks the hemisphere mark, and the minutes come from the fractional degrees:
        // -47.5 with the south mark gives 47 degrees and 30 minutes.
        return $"{(deg >= 0 ? pos : neg)}{((int)System.Math.Abs(deg)).ToString(wholeFmt)}{StringTable.DegreeMark()}{System.Math.Abs(deg) % 1 * 60:00}{StringTable.PrimeMark()}";
    }
}

/// <summary>
/// Holds the runway values as given, with no checks.
/// </summary>
public sealed record Runway(double Lat, double Lon, double DirectionTrue, double LengthM, double WidthM, string Designation, string PrimarySide = "", string SecondarySide = "");
