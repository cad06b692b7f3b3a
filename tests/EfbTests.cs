using Aircraft.CabinSound;
using App.Efb;
using App.Text;
using ZalmeVex.Core;
using Xunit;

public class WeatherTests
{
    [Fact]
    public void FlightCategoryFollowsVisibilityAndCeiling()
    {
        // With both values missing the category is Unknown. Either value alone is enough to decide
        // it, e.g. 0.5 visibility gives LIFR and a 900 ceiling gives IFR.
        Assert.Equal(FlightCategory.Unknown, MetarReader.GetFlightCategory(null, null));
        Assert.Equal(FlightCategory.LIFR, MetarReader.GetFlightCategory(0.5, null));
        Assert.Equal(FlightCategory.IFR, MetarReader.GetFlightCategory(null, 900));
        Assert.Equal(FlightCategory.MVFR, MetarReader.GetFlightCategory(3, 1000));
        Assert.Equal(FlightCategory.VFR, MetarReader.GetFlightCategory(10, 5000));
        // A blank report is invalid rather than an error.
        Assert.False(MetarReader.ParseReport("  ").Valid);
        Assert.Null(MetarReader.ParseAltimeter(null!));
    }
}

public class EfbDataTests
{
    static AircraftState State(params (string Key, double Value)[] values) =>
        new(TimeSpan.Zero, values.ToDictionary(v => v.Key, v => v.Value));

    [Fact]
    public void TheSimSettlesOnlyWhenItsGroundSpeedIsLowOrUnread()
    {
        bool Settles(params (string Key, double Value)[] values)
        {
            var settler = new StateSettler();
            for (int second = 0; second < 5; second++)
                settler.Update(new AircraftState(TimeSpan.FromSeconds(second), values.ToDictionary(v => v.Key, v => v.Value)));
            return settler.Settled;
        }
        // Without a ground speed value the sim still settles within 5 samples. A ground speed of
        // 900 keeps it unsettled for all 5.
        Assert.True(Settles((StringTable.LoadString5(), 1), ("SIM ON GROUND", 1)));
        Assert.False(Settles((StringTable.LoadString5(), 1), (StringTable.LoadString1(), 900)));
    }

    [Fact]
    public void CrewNoticesAreClearedUnderTheirOwnTextAndADestinationChangeIsToldAsSuch()
    {
        var tracker = new CrewNoticeTracker();
        AircraftState Airborne(int second) => new(TimeSpan.FromSeconds(second), new Dictionary<string, double> { [StringTable.LoadString5()] = 0 });
        tracker.ObserveCas("[EmergencyPowerOnly] ELEC", true);
        tracker.Evaluate(Airborne(0), FlightPhase.Cruise, "KJFK", null);
        tracker.ObserveCas("[EmergencyPowerOnly] ELEC", false);
        tracker.Evaluate(Airborne(1), FlightPhase.Cruise, "KLAX", null);
        // The notice is listed once even though its CAS line went true and then false. The change
        // from KJFK to KLAX is told with both idents.
        Assert.Equal([CrewNoticeTracker.EmergencyPowerNotice, "The FMS destination is KLAX, was KJFK. Company loadsheet has been updated."], tracker.Notices);
        Assert.Contains(CrewNoticeTracker.EmergencyPowerNotice, tracker.Cleared);
    }

    [Fact]
    public void FuelAndPassengersAreCheckedAgainstThePlan()
    {
        var plan = new FlightPlan { BlockFuelLb = 5000, Passengers = 12 };
        // With 5000 lb planned, 4400 lb on board warns and 4600 lb does not. A missing quantity
        // gives no warning.
        Assert.Equal(StringTable.FuelWarning(), PayloadChecks.CheckFuel(State((StringTable.FuelQuantityKey(), 4400)), plan));
        Assert.Null(PayloadChecks.CheckFuel(State((StringTable.FuelQuantityKey(), 4600)), plan));
        Assert.Null(PayloadChecks.CheckFuel(State(), plan));
        // With 12 passengers planned, 9 warns and 10 does not.
        Assert.Equal(StringTable.PassengersWarning(), PayloadChecks.CheckPassengers(State(), plan, 9));
        Assert.Null(PayloadChecks.CheckPassengers(State(), plan, 10));
    }

    [Fact]
    public void RunFoldersAreListedOldestFirstAndPurgedButTheKeptOne()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (var name in new[] { "20260102_101010", "20260101_090000", "20261301_000000", "notes" })
            Directory.CreateDirectory(Path.Combine(root, name));
        File.WriteAllBytes(Path.Combine(root, "20260101_090000", "a.bin"), new byte[10]);
        // Of the four folders, only the two the archive reads as run stamps are listed, ordered by
        // that stamp rather than creation order. "notes" is skipped.
        var runs = FolderArchive.ListFolders(root);
        Assert.Equal(["20260101_090000", "20260102_101010"], runs.Select(r => Path.GetFileName(r.Folder)));
        // Bytes counts the 10-byte file inside the folder.
        Assert.Equal(10, runs[0].Bytes);
        // The kept folder is passed with a trailing separator and is still recognised, so only the
        // other run is deleted.
        Assert.Equal(1, FolderArchive.PurgeFolders(root, runs[1].Folder + Path.DirectorySeparatorChar, path => Directory.Delete(path, true)));
        Assert.Single(FolderArchive.ListFolders(root));
        // A root that does not exist gives an empty list, not an exception.
        Assert.Empty(FolderArchive.ListFolders(Path.Combine(root, "missing")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ChannelUpdatesSetTheActiveChannel()
    {
        var tracker = new ChannelTracker();
        string T(Func<string> name) => name();
        tracker.ApplyUpdate($"{{\"{T(StringTable.uT)}\": 1, \"{T(StringTable.ut)}\": {{\"{T(StringTable.uU)}\": 2, \"{T(StringTable.uu)}\": {{\"{T(StringTable.uV)}\": \" ils 27 \"}}}}}}");
        // An update alone leaves Active unset. It is set only once MoveChannel selects the
        // channel.
        Assert.Null(tracker.Active);
        tracker.MoveChannel($"{{\"{T(StringTable.uT)}\": 1, \"{T(StringTable.uW)}\": 0}}");
        // The name " ils 27 " is trimmed and upper-cased.
        Assert.Equal(("ILS 27", 2), tracker.Active);
        tracker.ApplyUpdate($"{{\"{T(StringTable.uT)}\": 0, \"{T(StringTable.ut)}\": {{}}}}");
        Assert.Null(tracker.Active);
        // Malformed JSON must not throw.
        tracker.ApplyUpdate("{broken");
    }

    [Fact]
    public void SimClockFollowsSimTimeAndHoldsOnJumpsAndPauses()
    {
        var clock = new SimClock();
        Assert.Equal(TimeSpan.FromSeconds(100), clock.Advance(10, 86500, 1, TimeSpan.FromSeconds(1)));
        // Sim time moving from 10 to 12 advances the clock by the same 2 s, to 102.
        Assert.Equal(TimeSpan.FromSeconds(102), clock.Advance(12, double.NaN, 1, TimeSpan.FromSeconds(1)));
        // A sim-time jump from 12 to 1000 is not followed. The clock holds at 102 and flags the
        // jump, and ConsumeJump returns it once.
        Assert.Equal(TimeSpan.FromSeconds(102), clock.Advance(1000, double.NaN, 1, TimeSpan.FromSeconds(1)));
        Assert.True(clock.Jumped);
        Assert.True(clock.ConsumeJump());
        clock.Advance(1000, double.NaN, 1, TimeSpan.FromSeconds(0.6));
        clock.Advance(1000, double.NaN, 1, TimeSpan.FromSeconds(0.6));
        // Two 0.6 s ticks with sim time stuck at 1000 mark the clock paused.
        Assert.True(clock.Paused);
        // With sim time unread, the clock runs on real time times the rate: 102 + 2 s × 2 = 106.
        Assert.Equal(TimeSpan.FromSeconds(106), clock.Advance(double.NaN, double.NaN, 2, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void QueuedMessagesWaitWhileThePilotSpeaksAndAreFlushedAfterThirtySeconds()
    {
        var gate = new ReplayGate();
        var buffer = new MessageBuffer(gate);
        gate.Record("one two three four five six seven eight nine ten", TimeSpan.FromSeconds(0));
        buffer.AddMessages([new CalloutMessage(TimeSpan.FromSeconds(1), Speaker.FirstOfficer, "id", "text")]);
        AircraftState At(double s) => new(TimeSpan.FromSeconds(s), new Dictionary<string, double>());
        // The ten-word phrase spoken at 0 s holds the message at 2 s. By 6 s it is released.
        Assert.Empty(buffer.Drain(At(2)));
        Assert.Single(buffer.Drain(At(6)));
        buffer.AddMessages([new CalloutMessage(TimeSpan.FromSeconds(7), Speaker.FirstOfficer, "id", "text")]);
        var busy = new AircraftState(TimeSpan.FromSeconds(10), new Dictionary<string, double> { [StringTable.uw()] = 1 });
        Assert.Empty(buffer.Drain(busy));
        // The busy flag holds the message queued at 7 s. By 40 s, 33 s later, it is flushed
        // anyway.
        Assert.Single(buffer.Drain(new AircraftState(TimeSpan.FromSeconds(40), new Dictionary<string, double> { [StringTable.uw()] = 1 })));
    }

    [Fact]
    public void RadioServiceAddressesAreEscapedAndItsMessagesRead()
    {
        Assert.Equal(StringTable.LoadString2269() + "a%20b" + StringTable.LoadString124(), FlightApi.BuildSinceUrl("a b", 0));
        // Since 0 and since 5 use different endings, the latter carrying the number.
        Assert.Equal(StringTable.LoadString2269() + "a" + StringTable.LoadString2270() + "5", FlightApi.BuildSinceUrl("a", 5));
        // Both values are escaped; "&" becomes %26.
        Assert.Equal($"{StringTable.LoadString2264()}{StringTable.LoadString2265()}x%26y{StringTable.LoadString2266()}z", FlightApi.BuildPairUrl("x&y", "z"));
        var json = $"{{\"{StringTable.LoadString2286()}\": [{{\"{StringTable.LoadString1411()}\": 7, \"{StringTable.LoadString2288()}\": \"hello\", \"{StringTable.LoadString2287()}\": \"me\"}}, {{\"{StringTable.LoadString2288()}\": \"x\"}}]}}";
        var messages = FlightApi.ParseMessages(json);
        Assert.Equal(2, messages.Count);
        Assert.Equal(7, messages[0].Id);
        // A message without an id reads as 0 instead of being dropped.
        Assert.Equal(0, messages[1].Id);
        Assert.Empty(FlightApi.ParseMessages("nope"));
        // For status 401, the returned text contains neither the body nor the key.
        Assert.Equal(StringTable.LoadString2290(), FlightApi.BuildStatusMessage("secret body", 401, "key"));
    }

    [Fact]
    public void ArrivalPerformanceMessageFillsOnlyItsOwnFields()
    {
        var json = $"{{\"{StringTable.LoadString2045()}\": 132.5, \"{StringTable.LoadString2048()}\": \"29.92\", \"{StringTable.LoadString2043()}\": 2.5, \"{StringTable.LoadString2049()}\": 120}}";
        var setup = TakeoffSetup.Parse("arrival", json);
        Assert.NotNull(setup);
        // 132.5 rounds to 133, while the temperature 2.5 becomes 2: the two fields are not rounded
        // alike.
        Assert.Equal(133, setup.Vref);
        Assert.Equal(29.92, setup.QnhInHg);
        Assert.Equal(2, setup.OutsideAirTemp);
        // A V1 value in the message is ignored for an arrival.
        Assert.Null(setup.V1Speed);
        // A JSON array and truncated JSON both give null.
        Assert.Null(TakeoffSetup.Parse("arrival", "[1]"));
        Assert.Null(TakeoffSetup.Parse("arrival", "{"));
    }
}

public class GroundCalloutTests
{
    /// <summary>
    /// Engines running, off the ground brake, moving at 10 kt, with the given flap setting.
    /// </summary>
    static AircraftState Taxi(double second, int flaps) => new(TimeSpan.FromSeconds(second), new Dictionary<string, double>
    {
        [StringTable.LoadString5()] = 1, [StringTable.LoadString17()] = 0, [StringTable.LoadString1()] = 10, [StringTable.LoadString7()] = flaps,
        [StringTable.LoadString18()] = 1, [StringTable.LoadString19()] = 1, [StringTable.LoadString20()] = 60, [StringTable.LoadString30()] = 60,
    });

    [Fact]
    public void FlapsNotSetDuringTaxiAreCalledOnce()
    {
        int Calls(int flaps)
        {
            var session = new CopilotSession(new PerformanceSettings(null, null, null, null, null, null, null));
            for (int second = 0; second < 60; second++) session.Advance(Taxi(second, flaps));
            Assert.Equal(FlightPhase.TaxiOut, session.Phase.Phase);
            return session.Log.Lines.Count(l => l.Id == StringTable.LoadString1774());
        }
        // 60 taxi samples with flaps at 0 draw the call exactly once. Flaps at 1 draw none.
        Assert.Equal(1, Calls(0));
        Assert.Equal(0, Calls(1));
    }
}

public class FuelWatchTests
{
    [Fact]
    public void FuelIsLoggedAtEachFixPassedAndALowFuelNoticeRaisedOnce()
    {
        var plan = new FlightPlan
        {
            Fixes =
            [
                new PlanFix("AAA", 10, 10, 35000, "", null, false, 9000, null, null),
                new PlanFix("BBB", 10, 11, 35000, "", null, false, 8000, null, 7800),
            ],
        };
        var session = new CopilotSession(new PerformanceSettings(null, null, null, null, null, null, null));
        session.Checklists.Context.Plan = plan;
        void At(double second, double lon, double fuel) => session.Advance(new AircraftState(TimeSpan.FromSeconds(second), new Dictionary<string, double>
        {
            [StringTable.LoadString5()] = 0, [StringTable.LoadString3()] = 35000, [Var.Latitude] = 10, [Var.Longitude] = lon, [Var.OverFuelQuantity] = fuel,
        }));
        // The first sample is near AAA and the second over BBB. Each fix passed adds one fuel
        // entry to the journal, and the low-fuel notice is raised once.
        At(0, 10.01, 9100);
        At(60, 11.0, 7000);
        Assert.Equal(2, session.Journal.Count(j => j.Kind == Var.OverFuelQuantity));
        Assert.Single(session.Fuel.Notices);
    }
}

