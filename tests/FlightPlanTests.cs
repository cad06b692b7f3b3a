using Aircraft.CabinSound;
using App.Efb;
using Xunit;

public class FlightPlanTests
{
    const string Plan = """
    {
      "fetch": { "units": "kgs" },
      "origin": { "icao_code": "EGLL", "plan_rwy": "27R", "pos_lat": "51.47", "pos_long": "-0.46" },
      "destination": { "icao_code": "LFPG", "pos_lat": "49.01", "pos_long": "2.55" },
      "general": { "initial_altitude": "35000", "stepclimb_string": "EGLL/350/MID/370/ABB/39000", "avg_wind_comp": "-12" },
      "fuel": { "plan_ramp": "1000" },
      "times": { "enroute_time": "3700" },
      "navlog": { "fix": [
        { "ident": "MID", "pos_lat": "51.05", "pos_long": "-0.62", "altitude_feet": "35000", "stage": "CRZ", "time_total": "600" },
        { "ident": "ABB", "pos_lat": "50.13", "pos_long": "1.85", "altitude_feet": "37000", "stage": "CRZ", "time_total": "1800" },
        { "ident": "LFPG", "pos_lat": "49.01", "pos_long": "2.55", "altitude_feet": "400", "stage": "DES", "time_total": "3700" } ] }
    }
    """;

    [Fact]
    public void SimBriefPlanParsesIntoFixesStepsAndTexts()
    {
        FlightPlan? plan = FlightPlanParser.ParseFlightPlan(Plan, out string? error);
        Assert.Null(error);
        Assert.Equal("EGLL", plan!.Origin);
        Assert.Equal("27R", plan.OriginRunway);
        // The plan is in kilograms: 1000 kg × 2.2046 = 2204.6 lb.
        Assert.Equal(2204.6, plan.BlockFuelLb!.Value, 1);
        Assert.Equal(["MID", "ABB", "LFPG"], plan.Fixes.Select(f => f.Ident));
        Assert.Equal(1800, plan.Fixes[1].TimeTotalS);
        // The step string gives levels both as 370 and as 39000 feet, and both come out as flight
        // levels. FixIndex is each fix's position in the navlog.
        Assert.Equal([(370, "MID", 0), (390, "ABB", 1)], plan.Steps.Select(s => (s.FlightLevel, s.Fix, s.FixIndex)));
        // 3700 s is 1 h 1 min 40 s, shown as "1:01".
        Assert.Equal("1:01", plan.EnrouteText);
        Assert.Equal("FL350", plan.InitialLevelText);
        Assert.Equal("-12 kt", plan.WindComponentText);
    }

    [Fact]
    public void TooLittleFuelForTakeOffIsToldAsFuelShort()
    {
        var plan = new FlightPlan { MinTakeoffFuelLb = 10000 };
        // 9000 lb against a 10,000 lb minimum is 1,000 lb short. Exactly the minimum gives null.
        Assert.Equal("1,000 lb short of fuel \u2014 planned 10,000 lb", FlightPlanParser.DescribeMinTakeoffFuel(9000, plan));
        Assert.Null(FlightPlanParser.DescribeMinTakeoffFuel(10000, plan));
    }

    [Fact]
    public void UnreadablePlanGivesTheServiceStatus()
    {
        Assert.Null(FlightPlanParser.ParseFlightPlan("""{ "params": { "status": "No flight plan" } }""", out string? error));
        Assert.Equal("No flight plan", error);
        Assert.Null(FlightPlanParser.ParseFlightPlan("not json", out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void StepsFallBackToCruiseLevelChangesAndMarkOffPlanFixes()
    {
        var fixes = new List<PlanFix>
        {
            new("A", 0, 0, 35000, "CRZ", null, false, null, 100, null),
            new("B", 0, 1, 35000, "CRZ", null, false, null, 200, null),
            new("C", 0, 2, 37000, "CRZ", null, false, null, 300, null),
        };
        // Without a step string, the level change is found where the altitude rises. It is placed
        // at the fix before, B (index 1).
        Assert.Equal([(370, "B", 1)], FlightPlanParser.BuildRouteSteps(null, fixes, 35000).Steps.Select(s => (s.FlightLevel, s.Fix, s.FixIndex)));
        var offPlan = FlightPlanParser.BuildRouteSteps("X/350/ZZZ/370", fixes, 35000).Steps.Single();
        // A step at a fix not in the navlog gets index -1 and is noted as off-plan.
        Assert.Equal((-1, "(off-plan)"), (offPlan.FixIndex, offPlan.Note));
    }

    [Fact]
    public void LegProgressRunsAlongTheFixes()
    {
        var fixes = new List<PlanFix>
        {
            new("A", 0, 0, 0, "CLB", null, false, null, null, null),
            new("B", 0, 1, 0, "CRZ", null, false, null, null, null),
            new("C", 0, 2, 0, "DES", null, false, null, null, null),
        };
        var (along, total) = NavMath.GetLegProgress(0, 1.5, fixes)!.Value;
        Assert.Equal(NavMath.DistanceNm(0, 0, 0, 2), total, 1);
        // Longitude 1.5 on a 0–2 route is three quarters of the way along.
        Assert.Equal(total * 0.75, along, 1);
    }
}
