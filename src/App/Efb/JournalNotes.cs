/*
 * Follows an airborne aircraft along a flight plan's fixes, detects when each fix is passed, and
 * compares fuel onboard with that fix's planned fuel. Update keeps the progress state and calls
 * Report once per fix passed. The state resets whenever a different plan object is passed in.
 * Report adds one journal line per fix and sets a latch after a notice, so no further notice is
 * raised until ResetNotice clears it.
 */
using Aircraft.CabinSound;

namespace App.Efb;

/// <summary>One journal line, already located in sim time.</summary>
public sealed record JournalEntry(
    TimeSpan TimeUtc, string Kind, string Text, string Detail = "");

/// <summary>
/// Compares fuel onboard with the planned fuel at each fix passed along the route, adding
/// journal lines and low-fuel notices.
/// </summary>
public sealed class FuelWatch
{
    public const double FuelStepLb = 500.0;
    public const double FuelChangeLb = 500.0;
    public const string FuelPrefix = "Fuel: ";

    public List<JournalEntry> Journal { get; } = [];
    public List<string> Notices { get; } = [];

    private FlightPlan? activePlan;
    private int currentFix;
    private double bestDistance = double.NaN;
    private double? lastReportedBurn;
    private bool reserveNoticeIssued;

    /// <summary>
    /// Tracks progress along the plan's fixes and reports fuel at each fix passed.
    /// </summary>
    public void Update(AircraftState values, FlightPlan? plan)
    {
        // Plans are compared by reference, so any new plan instance restarts tracking from the
        // first fix and clears the notice latch.
        if (plan != activePlan)
        {
            activePlan = plan;
            currentFix = 0;
            bestDistance = double.NaN;
            lastReportedBurn = null;
            reserveNoticeIssued = false;
        }
        if (plan == null || values.OnGround || !values.Has(Var.Latitude)
            || !values.Has(Var.Longitude) || !values.Has(Var.OverFuelQuantity))
            return;
        var fixes = plan.Fixes;
        // Fixes without coordinates or planned fuel are skipped, since neither passage nor fuel
        // can be judged there.
        while (currentFix < fixes.Count
            && (double.IsNaN(fixes[currentFix].Lat) || double.IsNaN(fixes[currentFix].Lon)
            || !fixes[currentFix].FuelOnboardLb.HasValue))
            currentFix++;
        if (currentFix >= fixes.Count) return;
        // Looks up to five fixes ahead and jumps to one that is more than 50 nm closer than the
        // current fix; for example, a current fix 120 nm away and a later fix 60 nm away moves
        // tracking to the later fix.
        for (int i = currentFix + 1; i < Math.Min(fixes.Count, currentFix + 6); i++)
            if (!double.IsNaN(fixes[i].Lat) && !double.IsNaN(fixes[i].Lon)
                && fixes[i].FuelOnboardLb.HasValue
                && NavMath.DistanceNm(values[Var.Latitude], values[Var.Longitude],
                    fixes[i].Lat, fixes[i].Lon)
                    < NavMath.DistanceNm(values[Var.Latitude], values[Var.Longitude],
                        fixes[currentFix].Lat, fixes[currentFix].Lon) - 50)
            { currentFix = i; bestDistance = double.NaN; }
        var fix = fixes[currentFix];
        double d = NavMath.DistanceNm(values[Var.Latitude], values[Var.Longitude], fix.Lat, fix.Lon);
        bestDistance = double.IsNaN(bestDistance) ? d : Math.Min(bestDistance, d);
        // A fix counts as passed within 3 nm, or once the closest approach was under 15 nm and the
        // distance has since grown by more than 0.5 nm, as with a best of 8 nm and a current 8.6
        // nm.
        if (!(d <= 3 || (bestDistance < 15 && d > bestDistance + 0.5)))
            return;
        currentFix++;
        bestDistance = double.NaN;
        Report(values, fix);
    }

    private void Report(AircraftState values, PlanFix fix)
    {
        if (fix.FuelOnboardLb is not double expected) return;
        double onboard = values[Var.OverFuelQuantity];
        // Positive when onboard exceeds the plan. The amount below is the shortfall: planned 8000
        // lb with 7400 lb onboard gives 600, which is enough for a notice.
        double burn = onboard - expected;
        Journal.Add(new(values.TimeUtc, Var.OverFuelQuantity, $"{fix.Ident} arrival Fuel: {onboard:0} lb, planned {expected:0}", burn >= 0 ? $"{burn:0} lb burn" : $"{-burn:0} lb under fuel"));
        bool low = fix.FuelMinLb is double minimum && onboard < minimum;
        double amount = -burn;
        if (amount < FuelChangeLb && !low) return;
        if (reserveNoticeIssued) return;
        // A later notice needs the shortfall to exceed the last reported one by 500 lb, unless
        // fuel is below the minimum.
        if (lastReportedBurn is double reported && amount < reported + FuelChangeLb && !low)
            return;
        lastReportedBurn = amount;
        reserveNoticeIssued = true;
        Notices.Add(low
            ? $"Fuel: {onboard:0} lb, below minimum required at {fix.Ident} ({fix.FuelMinLb:0} lb)."
            : $"Fuel: {amount:0} lb below plan at {fix.Ident}.");
    }

    public void ResetNotice() => reserveNoticeIssued = false;
}
