using Aircraft.CabinSound;
using App.Text;
using Commands;
using ZalmeVex.Core;
using Xunit;

/// <summary>A CopilotSession fed simulator samples, as the crew's loop feeds it.</summary>
public class CrewSessionTests
{
    /// <summary>
    /// With every performance value null, no V-speeds are known until a message supplies them.
    /// </summary>
    static readonly PerformanceSettings Perf = new(null, null, null, null, null, null, null);

    /// <summary>A sample at the given second: on the ground, parked, battery on, engines off, unless overridden.</summary>
    static AircraftState Sample(double second, params (string Key, double Value)[] values)
    {
        var map = new Dictionary<string, double>
        {
            [StringTable.LoadString5()] = 1, [StringTable.LoadString17()] = 1, [StringTable.LoadString1463()] = 2,
            [StringTable.LoadString3()] = 100, [StringTable.LoadString0()] = 0, [StringTable.LoadString1()] = 0,
            [StringTable.LoadString18()] = 0, [StringTable.LoadString19()] = 0, [StringTable.LoadString20()] = 0, [StringTable.LoadString30()] = 0,
        };
        // Overrides are written after the defaults, so a key given in values replaces its default.
        foreach (var (key, value) in values) map[key] = value;
        return new AircraftState(TimeSpan.FromSeconds(second), map);
    }

    static readonly (string, double)[] EnginesRunning =
        [(StringTable.LoadString18(), 1), (StringTable.LoadString19(), 1), (StringTable.LoadString20(), 60), (StringTable.LoadString30(), 60)];

    [Fact]
    public void PhaseMovesFromTheGateToTaxiToTheTakeoffRoll()
    {
        var session = new CopilotSession(Perf);
        var phases = new List<FlightPhase>();
        void Feed(AircraftState s) { session.Advance(s); phases.Add(session.Phase.Phase); }
        Feed(Sample(0));
        Feed(Sample(1, EnginesRunning));
        Feed(Sample(2, [.. EnginesRunning, (StringTable.LoadString17(), 0), (StringTable.LoadString1(), 10)]));
        Feed(Sample(3, [.. EnginesRunning, (StringTable.LoadString17(), 0), (StringTable.LoadString1(), 85), (StringTable.LoadString0(), 90), (StringTable.LoadString24(), 1)]));
        // The first sample with engines running still counts as at the gate. Taxi and the takeoff
        // roll only follow the later samples.
        Assert.Equal([FlightPhase.AtGate, FlightPhase.AtGate, FlightPhase.TaxiOut, FlightPhase.TakeoffRoll], phases);
    }

    [Fact]
    public void ChecklistIsOfferedReadAnsweredAndCompleted()
    {
        var session = new CopilotSession(Perf);
        session.Checklists.PilotAnswers = true;
        session.Checklists.AnswerAllChecklists = true;
        session.Checklists.AssumeFoSwitchesMove = true;
        var id = ChecklistRules.PreStartChecklist.Id;
        int answered = 0;
        // The 600-sample cap ends the loop if the checklist never completes.
        for (int second = 0; second < 600 && !session.Checklists.Outcome.ContainsKey(id); second++)
        {
            var sample = Sample(second);
            session.Advance(sample);
            if (session.Checklists.AwaitingAnswer is { } awaiting)
            {
                // Item2 of AwaitingAnswer is passed back as the answer to the item being asked.
                session.ExecuteCommand(new AnswerCommand(awaiting.Item2), sample);
                answered++;
            }
        }
        Assert.Equal(ChecklistStage.Complete, session.Checklists.Outcome[id]);
        Assert.True(answered > 0);
        Assert.Contains(session.Checklists.Events, e => e.ChecklistId == id && e.What == StringTable.LoadString908());
        Assert.Contains(session.Log.Lines, l => l.Id == StringTable.LoadString904());
    }

    [Fact]
    public void UnansweredItemIsNotCompleted()
    {
        var session = new CopilotSession(Perf);
        session.Checklists.PilotAnswers = true;
        session.Checklists.AnswerAllChecklists = true;
        // Without answers, after 120 samples there is still no outcome and an item is still
        // waiting.
        for (int second = 0; second < 120; second++) session.Advance(Sample(second));
        Assert.False(session.Checklists.Outcome.ContainsKey(ChecklistRules.PreStartChecklist.Id));
        Assert.NotNull(session.Checklists.AwaitingAnswer);
    }

    [Fact]
    public void FirstOfficerFlowWritesItsSwitchCommand()
    {
        var session = new CopilotSession(Perf);
        var sample = Sample(0, (StringTable.LoadString962(), 1));
        session.Advance(sample);
        session.ExecuteCommand(new SwitchCommand(true), sample);
        for (int second = 1; second < 5; second++) session.Advance(Sample(second, (StringTable.LoadString962(), 1)));
        // Four more samples with the switch still at 1 must not write the command again, so
        // exactly one is expected.
        var command = Assert.Single(session.FirstOfficer.Commands, c => c.Switch == StringTable.LoadString962());
        Assert.Equal(0, command.Target);
        Assert.Equal($"0{StringTable.LoadString1315()}{StringTable.LoadString962()}{StringTable.LoadString133()}", command.Code);
    }

    [Fact]
    public void TakeoffCalloutsFireAtTheSpeedsOfThePerformanceData()
    {
        var session = new CopilotSession(Perf);
        string json = $"{{\"{StringTable.LoadString2049()}\": 120, \"{StringTable.LoadString2050()}\": 125, \"{StringTable.LoadString2051()}\": 130}}";
        // The speeds come only from this message, which is why V1 reads 120 straight after it.
        session.ReceiveFoJson(TimeSpan.Zero, StringTable.LoadString1530(), json);
        Assert.Equal(120, session.Callouts.Perf.V1);
        var roll = new[] { 0.0, 0, 85, 110, 119, 126 };
        for (int i = 0; i < roll.Length; i++)
        {
            // Ground speed is kept at least 10 and 5 below airspeed. The first sample is parked.
            session.Advance(Sample(i, [.. EnginesRunning, (StringTable.LoadString17(), i == 0 ? 1 : 0), (StringTable.LoadString1(), i == 0 ? 0 : Math.Max(10, roll[i] - 5)), (StringTable.LoadString0(), roll[i]), (StringTable.LoadString24(), 1)]));
        }
        var ids = session.Log.Lines.Select(l => l.Id).ToList();
        // The last sample jumps from 119 to 126, past both 120 and 125 at once. The three callouts
        // must still be logged in this order.
        Assert.True(ids.IndexOf(StringTable.LoadString696()) >= 0 && ids.IndexOf(StringTable.LoadString696()) < ids.IndexOf(StringTable.LoadString698()));
        Assert.True(ids.IndexOf(StringTable.LoadString698()) < ids.IndexOf(StringTable.LoadString114()));
    }

    [Fact]
    public void CruiseLevelSetByHandShortensTheWaitForCruise()
    {
        FlightPhase PhaseAfter(double? manual)
        {
            var session = new CopilotSession(Perf) { ManualCruiseFt = manual };
            session.Advance(Sample(0, (StringTable.LoadString5(), 0), (StringTable.LoadString3(), 30000), (StringTable.LoadString4(), 1500)));
            for (int second = 1; second <= 40; second++)
                session.Advance(Sample(second, (StringTable.LoadString5(), 0), (StringTable.LoadString3(), 34000), (StringTable.LoadString4(), 0)));
            return session.Phase.Phase;
        }
        // The same 40 level seconds at 34000 ft count as cruise only when a cruise level is set by
        // hand.
        Assert.Equal(FlightPhase.Cruise, PhaseAfter(35000));
        Assert.Equal(FlightPhase.Climb, PhaseAfter(null));
    }

    [Fact]
    public void MedicalCaseIsReportedByTheCabinInCruise()
    {
        var session = new CopilotSession(Perf);
        session.Medical.Events = StringTable.EventsHigh();
        // Rand always returns its minimum, so each random delay takes its shortest value within
        // the 12 minutes of cruise samples.
        session.Medical.Rand = (min, max) => min;
        for (int minute = 0; minute <= 12; minute++)
            session.Advance(Sample(minute * 60, (StringTable.LoadString5(), 0), (StringTable.LoadString3(), 35000), (StringTable.LoadString4(), 0)));
        Assert.Equal(MedicalCallScenario.Stage.Unwell, session.Medical.Now);
        Assert.Contains(session.Log.Lines, l => l.Id == StringTable.AttendantReportText() && l.Text == ScriptLines.FlightAttendantAlert[0]);
        Assert.Contains(session.Journal, j => j.Detail == session.Medical.Case!.Passenger);
    }

    [Fact]
    public void StepClimbIsAdvisedAsTheStepPointNears()
    {
        var session = new CopilotSession(Perf);
        AircraftState Cruise(double second) => Sample(second, (StringTable.LoadString5(), 0), (StringTable.LoadString3(), 35000), (StringTable.LoadString4(), 0), (StringTable.LoadString1(), 450));
        session.Advance(Cruise(0));
        session.ReceiveFoJson(TimeSpan.FromSeconds(1), StringTable.LoadString1555(), $"{{\"{StringTable.LoadString1574()}\": 10, \"{StringTable.LoadString1575()}\": 37000}}");
        session.Advance(Cruise(2));
        Assert.Equal(37000, session.Steps.Level);
        Assert.Equal(StepStage.Requested, session.Steps.Stage);
        Assert.Contains(session.Log.Lines, l => l.Id == StringTable.LoadString2855());
    }

    [Fact]
    public void CabinCrewAnswersTheChime()
    {
        var session = new CopilotSession(Perf);
        session.Advance(Sample(0, (StringTable.ChimeLvar(), 0)));
        // The chime value is held at 1 for two samples. Only the change from 0 should draw one
        // attendant line.
        session.Advance(Sample(1, (StringTable.ChimeLvar(), 1)));
        session.Advance(Sample(2, (StringTable.ChimeLvar(), 1)));
        var line = Assert.Single(session.Log.Lines, l => l.Id == StringTable.ChimeCue());
        Assert.Equal(Speaker.FlightAttendant, line.Speaker);
    }

    [Fact]
    public void LinesAddedBetweenSamplesArePassedOnAndMinimumsAreCalledFromTheBriefing()
    {
        var session = new CopilotSession(Perf);
        session.SetMinimums(1200);
        AircraftState Descending(double second, double altitude) =>
            Sample(second, (StringTable.LoadString5(), 0), (StringTable.LoadString3(), altitude), (StringTable.LoadString4(), -800), (StringTable.LoadString45(), 5));
        session.Advance(Descending(0, 2000));
        // The phase is forced to Approach, so the minimums call does not depend on how the phase
        // tracker reads two samples.
        session.Phase.OverridePhase(Descending(0, 2000), FlightPhase.Approach);
        // The cabin crew's line is added between two samples, as the crew loop adds it.
        session.Attendant.AddLineForCue(Descending(1, 1600), StringTable.LoadString671());
        session.Advance(Descending(1, 1600));
        // By the 1250 ft sample the log must hold both the attendant's line added between samples
        // and the minimums line based on the 1200 set above.
        session.Advance(Descending(2, 1250));
        Assert.Contains(session.Log.Lines, l => l.Id == StringTable.LoadString671());
        Assert.Contains(session.Log.Lines, l => l.Id == StringTable.LoadString717());
    }
}
