/*
 * Holds briefing data as a mutable bag of properties, each of which reads or writes its own
 * backing field with no checks or logic. The collection properties have no setters, so callers
 * change their contents but cannot swap the instance. Scalars start at null, false or default
 * unless an initializer sets them.
 */
using System;
using System.Collections.Generic;
using App.Efb;
using Aircraft.CabinSound;
using App.Text;

namespace Advisories {
public sealed class BriefingState
{
    public string Version { get => version; set => version = value; }
    /// <summary>
    /// Filled from StringTable when each instance is constructed; the setter can overwrite it with
    /// any value, including null.
    /// </summary>
    private string version = StringTable.LoadString124();
    public bool RealClock { get => realClock; set => realClock = value; }
    private bool realClock;
    public string[] CrewNames { get => crewNames; set => crewNames = value; }
    /// <summary>
    /// A new three-element array is built for each instance; the setter accepts any array, of any
    /// length or null.
    /// </summary>
    private string[] crewNames = new[]{StringTable.LoadCrewName1(), StringTable.LoadCrewName2(), StringTable.LoadCrewName3()};
    public FlightPlan Plan { get => plan; set => plan = value; }
    private FlightPlan plan;
    public bool OfferSimBrief { get => offerSimBrief; set => offerSimBrief = value; }
    private bool offerSimBrief;
    public bool OfferRestock { get => offerRestock; set => offerRestock = value; }
    private bool offerRestock;
    public List<(string, string, string, string)> Weather => weather;
    /// <summary>
    /// Readonly, so this list instance lasts for the object's lifetime and callers add to or clear
    /// it through Weather.
    /// </summary>
    private readonly List<(string, string, string, string)> weather = new();
    public List<string> Notices => notices;
    private readonly List<string> notices = new();
    public string SimLink { get => simLink; set => simLink = value; }
    private string simLink;
    public List<CalloutMessage> Spoken => spoken;
    private readonly List<CalloutMessage> spoken = new();
    /// <summary>
    /// Nullable; stays null until a caller assigns a value.
    /// </summary>
    public int? LiveSpeaking { get => liveSpeaking; set => liveSpeaking = value; }
    private int? liveSpeaking;
    public Dictionary<string, object> Settings => settings;
    private readonly Dictionary<string, object> settings = new();
    public Dictionary<string, (string MetarHuman, string MetarRaw)> Atis => atis;
    /// <summary>
    /// The field's tuple is unnamed but the property exposes it as MetarHuman and MetarRaw; the
    /// names exist only at compile time, so both refer to the same dictionary.
    /// </summary>
    private readonly Dictionary<string, (string, string)> atis = new();
    public Dictionary<string, string> WeatherOverrides => weatherOverrides;
    private readonly Dictionary<string, string> weatherOverrides = new();
    public string OtherIcao { get => otherIcao; set => otherIcao = value; }
    private string otherIcao;
    public string WeatherStatus { get => weatherStatus; set => weatherStatus = value; }
    private string weatherStatus;
    public List<(TimeSpan, double, double)> Profile => profile;
    private readonly List<(TimeSpan, double, double)> profile = new();
    /// <summary>
    /// Null until assigned, as is MaxAltFt below.
    /// </summary>
    public double? OptAltFt { get => optAltFt; set => optAltFt = value; }
    private double? optAltFt;
    public double? MaxAltFt { get => maxAltFt; set => maxAltFt = value; }
    private double? maxAltFt;
    public TimeSpan? Airborne { get => airborne; set => airborne = value; }
    private TimeSpan? airborne;
    public string Ptt { get => ptt; set => ptt = value; }
    private string ptt;
    public DateTime PttUntil { get => pttUntil; set => pttUntil = value; }
    /// <summary>
    /// Defaults to DateTime.MinValue until set.
    /// </summary>
    private DateTime pttUntil;
    public bool Stopped { get => stopped; set => stopped = value; }
    private bool stopped;
    public bool Disabled { get => disabled; set => disabled = value; }
    private bool disabled;
    public List<string> Runways => runways;
    private readonly List<string> runways = new();
}
}
