/*
 * Exercises the crew program's rule, briefing and file helpers with xUnit facts, each building its
 * inputs by hand and checking the result. Aircraft state is a time stamp plus a dictionary of
 * named readings keyed by string-table members, so a test reports only the readings it needs and
 * leaves the rest absent. Several facts drive one stateful object through a sequence of calls
 * (checklist engine, copilot session, cruise check, formatter, invoker) and check what it
 * remembers between calls. Others round-trip text or bytes through insert-and-remove or
 * decode-and-encode pairs and check that nothing else changed.
 */
using System.Text;
using Advisories;
using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using ZalmeVex.Core;
using Xunit;

public class ChecklistRuleTests
{
    /// <summary>
    /// Builds a state at the given second from key/value pairs; ToDictionary throws on a repeated
    /// key, so each key may appear at most once per call.
    /// </summary>
    static AircraftState State(double second, params (string Key, double Value)[] values) =>
        new(TimeSpan.FromSeconds(second), values.ToDictionary(v => v.Key, v => v.Value));

    [Fact]
    public void AltimeterIsCheckedAgainstTheReportedQnh()
    {
        // The reported pressure that each check below compares the altimeter reading against.
        var metar = new MetarReport { Valid = true, Qnh = 1013, QnhIsHpa = true };
        // A setting that agrees with the report gives null, meaning no callout.
        Assert.Null(ChecklistRules.QnhCheck(State(0, (StringTable.LoadString790(), 29.92)), metar));
        // A differing setting gives the prefix text followed by the altimeter text built from the
        // reported 1013 hPa.
        Assert.Equal(StringTable.LoadString987() + new Altimeter(1013, true).Text, ChecklistRules.QnhCheck(State(0, (StringTable.LoadString790(), 29.50)), metar));
        // With the second reading set to 1, the same mismatch is no longer reported.
        Assert.Null(ChecklistRules.QnhCheck(State(0, (StringTable.LoadString790(), 29.50), (StringTable.LoadString789(), 1)), metar));
        // With no altimeter reading at all, nothing is checked and the result is null.
        Assert.Null(ChecklistRules.QnhCheck(State(0), metar));
    }

    [Fact]
    public void TakeoffIsReadyWhenLinedUpWithTheBriefedRunway()
    {
        var progress = new FlightProgress();
        progress.Briefing.TakeoffRunway = "27L";
        (string, double)[] onRunway = [(StringTable.LoadString5(), 1), (StringTable.LoadString24(), 1)];
        // A heading of 268 against the briefed 27L counts as lined up, while 90 in the next case
        // does not.
        Assert.True(ChecklistRules.IsReadyForTakeoff(State(0, [.. onRunway, (StringTable.LoadString855(), 268)]), progress));
        Assert.False(ChecklistRules.IsReadyForTakeoff(State(0, [.. onRunway, (StringTable.LoadString855(), 90)]), progress));
        // Only one of the two on-runway readings is present, so takeoff is not ready.
        Assert.False(ChecklistRules.IsReadyForTakeoff(State(0, (StringTable.LoadString5(), 1)), progress));
        // Once the session must leave the runway, even the lined-up state of the first case is
        // refused.
        progress.MustLeaveRunway = true;
        Assert.False(ChecklistRules.IsReadyForTakeoff(State(0, [.. onRunway, (StringTable.LoadString855(), 268)]), progress));
        // A bare three-digit heading is not taken as a runway designator and parses to null.
        Assert.Null(ChecklistRules.ParseRunwayHeading("270"));
    }

    [Fact]
    public void SwitchAndTrimAreCheckedOnlyWhenReported()
    {
        // Expected takeoff trim; the checks below differ only in the reported trim reading.
        var progress = new FlightProgress { TakeoffTrim = 7.04 };
        // No trim reading or a reading of 0 gives null, while a reading of 2 gives mismatch text.
        Assert.Null(ChecklistRules.TrimMismatchText(State(0), progress));
        Assert.Null(ChecklistRules.TrimMismatchText(State(0, (StringTable.LoadString878(), 0)), progress));
        Assert.NotNull(ChecklistRules.TrimMismatchText(State(0, (StringTable.LoadString878(), 2)), progress));
        // An absent switch gives null; a value of 2 where 1 is expected returns the given text.
        Assert.Null(ChecklistRules.ExpectedSwitchText(State(0), "switch", 1, "text"));
        Assert.Equal("text", ChecklistRules.ExpectedSwitchText(State(0, ("switch", 2)), "switch", 1, "text"));
    }

    [Fact]
    public void SelectorAndSimPressureAnswersReadTheirSwitches()
    {
        // Single throws unless exactly one item of the parked checklist has this challenge.
        var selector = ChecklistRules.ParkedChecklist.Items.Single(i => i.Challenge == StringTable.LoadString1232());
        // The selector's answer depends on which of the two switch readings is present.
        Assert.Equal(StringTable.LoadString983(), selector.ResponseFor(State(0, (StringTable.LoadString979(), 2))));
        Assert.Equal(StringTable.LoadString982(), selector.ResponseFor(State(0, (StringTable.LoadString978(), 1))));
        // The setting is in inHg: 29.92 is 1013 hPa, and 29.92 again with the unit switch at 1.
        Assert.Equal(StringTable.LoadString985() + LevelPhrases.SpellDigitString("1013"), ChecklistRules.SimPressureText(State(0, (StringTable.LoadString790(), 29.92))));
        // With the unit switch at 1 the answer uses FormatPressure on 1013.2 instead of spelled
        // digits.
        Assert.Equal(StringTable.LoadString985() + LevelPhrases.FormatPressure(1013.2, true),
            ChecklistRules.SimPressureText(State(0, (StringTable.LoadString790(), 29.92), (StringTable.LoadString986(), 1))));
    }

    [Fact]
    public void FireTestIsDoneOnlyOnceTheSelectorHasLeftItsEndValue()
    {
        // The engine remembers the fire test across updates in its context.
        var engine = new ChecklistEngine(new ChecklistRunner());
        // The selector value goes 1, then 2, then 1 at successive seconds; done is false after the
        // first update and true only after the value has changed and come back.
        engine.Update(State(0, (StringTable.LoadString886(), 1)), FlightPhase.Preflight);
        Assert.False(engine.Context.FireTestDone);
        engine.Update(State(1, (StringTable.LoadString886(), 2)), FlightPhase.Preflight);
        engine.Update(State(2, (StringTable.LoadString886(), 1)), FlightPhase.Preflight);
        Assert.True(engine.Context.FireTestDone);
    }
}

public class BriefingTests
{
    [Fact]
    public void WeatherHazardsAreNamedForWhatWasReported()
    {
        // Light drizzle is named plainly; freezing fog with a temperature of 2 °C is named as
        // icing.
        var metar = new MetarReport { Valid = true, Weather = ["-DZ", "FZFG"], TemperatureC = 2 };
        Assert.Equal(["drizzle", "icing conditions"], BriefingText.WeatherPhrases(metar));
        var storm = new MetarReport { Valid = true, Weather = ["+TSRA"], VisibilityMiles = 2, Raw = "WS RWY27" };
        // The thunderstorm code gives two phrases, visibility 2 adds low visibility, and the raw
        // text adds windshear, in this fixed order.
        Assert.Equal(["thunderstorms in the area", "heavy rain", "low visibility", "windshear reported"], BriefingText.WeatherPhrases(storm));
        // A null report gives an empty list, not an exception.
        Assert.Empty(BriefingText.WeatherPhrases(null));
    }

    [Fact]
    public void ApproachBriefingNamesTheAutobrakeSetting()
    {
        // Performance settings with every value null.
        var perf = new PerformanceSettings(null, null, null, null, null, null, null);
        // Autobrake 0 is spoken as off, 2 as position 2, and 7 produces no autobrake line at all.
        Assert.Contains("Autobrake set to position off.", BriefingText.ApproachBriefing(new Briefing(), perf, 18000, 0));
        Assert.Contains("Autobrake set to position 2.", BriefingText.ApproachBriefing(new Briefing(), perf, 18000, 2));
        Assert.DoesNotContain(BriefingText.ApproachBriefing(new Briefing(), perf, 18000, 7), line => line.StartsWith("Autobrake"));
        // The takeoff briefing ends with the question line.
        Assert.Equal("Any questions?", BriefingText.TakeoffBriefing(new Briefing { TakeoffRunway = "27" }, perf, 0).Last());
    }

    [Fact]
    public void ApproachBriefingSpeaksTheRunwayOnceAndSpeedsUnder110InFull()
    {
        // Vref is 104, under 110, so it is spoken in full words.
        var lines = BriefingText.ApproachBriefing(new Briefing { Approach = "ILS RWY 27" }, new PerformanceSettings(Vref: 104), 18000);
        // The runway is spoken once, as ordinal words, in the first line.
        Assert.Equal("Approach is an ILS to runway " + LevelPhrases.ToOrdinalWords("27") + ".", lines[0]);
        Assert.StartsWith("V ref one hundred and " + LevelPhrases.IntegerToWords(4) + ",", lines.Single(l => l.StartsWith("V ref")));
        // A plain runway approach and a localizer approach give different openings around the same
        // spoken runway.
        Assert.Equal("Approach to runway " + LevelPhrases.ToOrdinalWords("27"), BriefingText.ApproachRunwayText("RWY 27"));
        Assert.Equal("Approach is a localizer to runway " + LevelPhrases.ToOrdinalWords("27"), BriefingText.ApproachRunwayText("LOC RWY 27"));
    }
}

public class LineUpTests
{
    /// <summary>
    /// Every second of taxi reports the same readings; only the time stamp changes.
    /// </summary>
    static AircraftState Taxi(double second) => new(TimeSpan.FromSeconds(second), new Dictionary<string, double>
    {
        [StringTable.LoadString5()] = 1, [StringTable.LoadString17()] = 0, [StringTable.LoadString1()] = 10,
        [StringTable.LoadString18()] = 1, [StringTable.LoadString19()] = 1, [StringTable.LoadString20()] = 60, [StringTable.LoadString30()] = 60,
    });

    /// <summary>
    /// Briefs the takeoff runway as due, makes the runway detector always report the given runway,
    /// and advances the session through ten seconds of taxi.
    /// </summary>
    static CopilotSession LinedUpOn(string runway, string due)
    {
        var session = new CopilotSession(new PerformanceSettings(null, null, null, null, null, null, null));
        session.Checklists.Context.Briefing.TakeoffRunway = due;
        session.RunwayLinedUp = _ => runway;
        for (int second = 0; second < 10; second++) session.Advance(Taxi(second));
        return session;
    }

    [Fact]
    public void LiningUpOnAnotherRunwayThanTheBriefedOneIsNoted()
    {
        // 9L and 09L count as the same runway, so nothing is flagged as not planned.
        var onDue = LinedUpOn("9L", "09L");
        Assert.Equal("9L", onDue.LinedUpOn);
        Assert.False(onDue.Backtracking);
        Assert.Null(onDue.LinedUpNotPlanned);
        // Ten updates on the same runway leave exactly one log line with this id.
        Assert.Single(onDue.Log.Lines, line => line.Id == StringTable.LoadString1424());
        // A mismatch is reported as the briefed runway in upper case.
        Assert.Equal("27R", LinedUpOn("27L", "27r").LinedUpNotPlanned);
        // Lining up on 09R against a briefed 27L counts as backtracking; 09L against 27L does not.
        Assert.True(LinedUpOn("09R", "27L").Backtracking);
        Assert.False(LinedUpOn("09L", "27L").Backtracking);
    }
}

public class CabinSoundFileTests
{
    [Fact]
    public void ClipBlockIsInsertedOnceAboveTheAnchorAndRemovedAgain()
    {
        // Text holding both anchor markers and the element the block must precede.
        string text = $"<root>\r\n  {StringTable.LoadString268()} {StringTable.LoadString269()}\r\n  <a>{StringTable.LoadString281()}</a>\r\n</root>\r\n";
        var entries = new List<ClipInjector.ClipEntry> { new(4, "hello", "talk", 2.5) };
        string once = ClipInjector.InjectClips(text, entries);
        Assert.True(ClipInjector.HasBlock(once));
        // The inserted block sits before the anchor element.
        Assert.True(once.IndexOf(StringTable.LoadString278()) < once.IndexOf(StringTable.LoadString281()));
        Assert.Contains(ClipInjector.BuildClipPath(entries[0], 2), once);
        // Injecting into text that already has the block returns it unchanged.
        Assert.Equal(once, ClipInjector.InjectClips(once, entries));
        Assert.False(ClipInjector.HasBlock(ClipInjector.RemoveBlock(once)));
        // Removing from text that never had a block returns the same text.
        Assert.Equal(text, ClipInjector.RemoveBlock(text));
        // Text without the anchor is returned as given.
        Assert.Equal("<root/>", ClipInjector.InjectClips("<root/>", entries));
    }

    [Fact]
    public void SoundFileWithoutTheCabinMarkersIsLeftAlone()
    {
        Assert.Equal("<sound/>", CabinSoundPatcher.PatchSoundXml("<sound/>"));
        // One marker alone does not count as the cabin sound markers.
        Assert.False(CabinSoundPatcher.HasCabinSoundMarkers(StringTable.LoadString268()));
    }

    [Fact]
    public void ConflictingAddonIsParkedOrAskedAboutInOrder()
    {
        // With the same first argument, different flag and path values give Nothing, Unlink or
        // Park; another first argument gives Ask, and the in-sim link value gives Nothing.
        Assert.Equal(ConflictResolver.Step.Nothing, ConflictResolver.DecideStep(StringTable.AfterLink(), true, false, false, "x", StringTable.ParkedWhere(), true));
        Assert.Equal(ConflictResolver.Step.Unlink, ConflictResolver.DecideStep(StringTable.AfterLink(), true, true, false, "x", null!, false));
        Assert.Equal(ConflictResolver.Step.Park, ConflictResolver.DecideStep(StringTable.AfterLink(), true, false, false, "x", "x", false));
        Assert.Equal(ConflictResolver.Step.Ask, ConflictResolver.DecideStep("other", true, false, false, "x", "x", false));
        Assert.Equal(ConflictResolver.Step.Nothing, ConflictResolver.DecideStep(StringTable.InSimLink(), true, false, false, "x", "x", false));
        string root = Path.Combine("base", "Community");
        string first = Path.Combine("base", StringTable.OffFolder(), "mod");
        // The free folder is built under base in the off folder with the add-on name; a trailing
        // separator on the root does not change it.
        Assert.Equal(first, ConflictResolver.FindFreeFolder(root + Path.DirectorySeparatorChar, "mod", _ => false));
        // When the predicate reports the first candidate as taken, another path is chosen.
        Assert.NotEqual(first, ConflictResolver.FindFreeFolder(root, "mod", path => path == first));
    }
}

public class SimConnectEntryTests
{
    /// <summary>
    /// A settings document holding one entry of another program.
    /// </summary>
    const string Foreign = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<SimBase.Document>\n\t<pP><pq>Other</pq><pp>C:\\other.exe</pp></pP>\n</SimBase.Document>";

    [Fact]
    public void EntryIsWrittenOnceBesideForeignEntriesAndRemovedAgain()
    {
        // Installing adds our entry beside the foreign one; installing again returns identical
        // text.
        string on = RouteStep.install_or_update(Foreign, "C:\\crew.exe");
        Assert.True(RouteStep.has_active_entry(on));
        Assert.Equal("C:\\crew.exe", RouteStep.find_entry_path(on));
        Assert.Equal(on, RouteStep.install_or_update(on, "C:\\crew.exe"));
        Assert.Contains("C:\\other.exe", on);
        // Removal drops only our entry, and malformed XML reads as having no active entry.
        string off = RouteStep.remove_ours(on);
        Assert.False(RouteStep.has_active_entry(off));
        Assert.Contains("C:\\other.exe", off);
        Assert.False(RouteStep.has_active_entry("<broken"));
    }

    [Fact]
    public void FileBytesKeepTheirEncodingAndByteOrderMark()
    {
        // UTF-8 with a byte order mark: decode returns the text without it, and encode restores
        // the exact bytes.
        byte[] utf8 = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("<a>é</a>")];
        var (xml, encoding, preamble) = RouteStep.decode(utf8);
        Assert.Equal("<a>é</a>", xml);
        Assert.Equal(utf8, RouteStep.encode(xml, encoding, preamble));
        // Latin-1 with no byte order mark, named only in the declaration, which stays in the
        // decoded text; re-encoding gives the same bytes.
        byte[] latin = Encoding.GetEncoding("iso-8859-1").GetBytes("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><a>é</a>");
        var decoded = RouteStep.decode(latin);
        Assert.EndsWith("<a>é</a>", decoded.xml);
        Assert.Equal(latin, RouteStep.encode(decoded.xml, decoded.encoding, decoded.preamble));
    }

    [Fact]
    public void AnotherProgramsEntryIsForeignOnlyWhenItsVersionIsSupported()
    {
        var promised = new Version(1, 2, 0, 1);
        // A null path is not foreign, and our own path in quotes with forward slashes is
        // recognised as ours.
        Assert.False(RouteStep.is_foreign(null!, "C:\\crew.exe", false, null!, promised));
        Assert.False(RouteStep.is_foreign("\"C:/crew.exe\"", "C:\\crew.exe", false, null!, promised));
        Assert.True(RouteStep.is_foreign("C:\\other.exe", "C:\\crew.exe", false, null!, promised));
        Assert.False(RouteStep.is_foreign("C:\\other.exe", "C:\\crew.exe", false, null!, new Version(1, 2)));
        Assert.True(RouteStep.is_foreign("C:\\other.exe", "C:\\crew.exe", true, new Version(1, 1, 0, 1), promised));
    }
}

public class CrewToolTests
{
    [Fact]
    public void CruiseSelfTestMovesTheItemAndRestoresIt()
    {
        // State JSON with one item whose configuration value is given.
        string State(int config) => $"{{\"{StringTable.Po()}\": [{{\"{StringTable.PP()}\": \"{StringTable.Pt()}\", \"{StringTable.PQ()}\": {{\"{StateJson.TestItem}\": {config}}}}}]}}";
        var check = new CruiseCheck();
        var now = new DateTime(2026, 1, 1);
        // Starting on configuration 0 sends one command moving the item to configuration 2.
        var first = Assert.Single(check.Start(State(0), now));
        Assert.Contains("\"configId\":2", first.Json);
        Assert.True(check.Running);
        // While the item still reports 0, no command is sent.
        Assert.Empty(check.Advance(State(0), now.AddSeconds(1)));
        // Once it reports 2, a single restore command back to 0 follows.
        var restore = Assert.Single(check.Advance(State(2), now.AddSeconds(2)));
        Assert.Contains("\"configId\":0", restore.Json);
        // Seeing 0 again ends the check with its result text.
        check.Advance(State(0), now.AddSeconds(3));
        Assert.False(check.Running);
        Assert.EndsWith(StringTable.Pw(), check.Result);
        // A null state starts nothing.
        Assert.Empty(new CruiseCheck().Start(null, now));
    }

    [Fact]
    public void UplinksAreReadOnceAndOnlyFromOthers()
    {
        string Entry(string id, string from, string text) => $"{{\"{StringTable.IdKey()}\": \"{id}\", \"{StringTable.FromKey()}\": \"{from}\", \"{StringTable.TextKey()}\": \"{text}\", \"{StringTable.DistanceKey()}\": 12}}";
        var seen = new HashSet<string>();
        // The second entry comes from our own callsign in other case and the third has only blank
        // text, so only the first is read.
        string json = $"[{Entry("1", "CENTER", "climb fl350")}, {Entry("2", "abc123", "request")}, {Entry("3", "CENTER", "  ")}]";
        var message = Assert.Single(UplinkParser.ParseUplinkMessages(json, TimeSpan.Zero, "ABC123", seen));
        Assert.Equal("CENTER", message.From);
        Assert.Equal(12, message.DistanceNm);
        // Ids are kept in the shared set, so reading the same list again gives nothing.
        Assert.Empty(UplinkParser.ParseUplinkMessages(json, TimeSpan.Zero, "ABC123", seen));
        // JSON that is not a list gives an empty result.
        Assert.Empty(UplinkParser.ParseUplinkMessages("{}", TimeSpan.Zero, null, seen));
        // A source kind that is not a string keeps the entry.
        Assert.Single(UplinkParser.ParseUplinkMessages($"[{{\"{StringTable.SourceKindKey()}\": 1, \"{StringTable.TextKey()}\": \"descend fl200\"}}]", TimeSpan.Zero, null, seen));
    }

    [Fact]
    public void EachDistinctFailureIsLoggedOnce()
    {
        var log = new List<string>();
        var invoker = new SafeInvoker(log.Add);
        // Success returns true and logs nothing; each failure returns false.
        Assert.True(invoker.TryInvoke("q", () => { }));
        Assert.False(invoker.TryInvoke("q", () => throw new InvalidOperationException("boom")));
        // A repeat of the same failure under the same key is not logged again, a new key is,
        // leaving two lines.
        Assert.False(invoker.TryInvoke("q", () => throw new InvalidOperationException("boom")));
        Assert.False(invoker.TryInvoke("r", () => throw new InvalidOperationException("boom")));
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void CompletedChecklistDipsItsCardRowsOnceAndTheShownCardIsTracked()
    {
        var (id, definition) = ReadbackFormatter.ChecklistDefinitions.First();
        var engine = new ChecklistEngine(new ChecklistRunner());
        // Marking a checklist complete makes the formatter emit one command per distinct row item,
        // each naming the card.
        engine.Outcome[id] = ChecklistStage.Complete;
        var formatter = new ReadbackFormatter();
        var commands = formatter.CollectReminders(engine);
        Assert.Equal(definition.Rows.SelectMany(r => r).Concat(definition.ItemRows).Distinct().Count(), commands.Count);
        Assert.All(commands, c => Assert.Contains(definition.Uuid, c));
        // By the third call nothing is emitted any more.
        formatter.CollectReminders(engine);
        Assert.Empty(formatter.CollectReminders(engine));
        // With no state applied, a known checklist is not reported as current.
        Assert.False(formatter.IsCurrentOrUnknown(id));
        // State JSON naming this card as shown makes it current, and a copy carries the shown card
        // over.
        formatter.ApplyStateJson($"{{\"{StringTable.ne()}\": \"{StringTable.Ps()}\", \"{StringTable.pa()}\": \"{definition.Uuid}\"}}");
        Assert.True(formatter.IsCurrentOrUnknown(id));
        Assert.Equal(definition.Uuid, new ReadbackFormatter().CopyShownUuidFrom(formatter).ShownUuid);
        // Invalid JSON does not throw, and an unknown checklist id is reported as current or
        // unknown.
        formatter.ApplyStateJson("not json");
        Assert.True(formatter.IsCurrentOrUnknown("no such checklist"));
    }
}
