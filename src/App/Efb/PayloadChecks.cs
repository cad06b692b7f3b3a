/*
 * Decides which payload warning, if any, the EFB shows for a flight plan, with null meaning
 * nothing to report. Fuel is flagged against planned block fuel, and passengers against the
 * planned count capped at 10. Validate runs both checks and merges two warnings into one combined
 * text.
 */
using Aircraft.CabinSound;
using App.Text;

namespace App.Efb;

/// <summary>
/// Companion validations for the EFB: checks whether the fuel and passengers
/// of a flight plan have been loaded into the aircraft. Warning texts resolve
/// through <see cref="StringTable"/>.
/// </summary>
public static class PayloadChecks
{
    public const double FuelReserveLb = 500.0;

    public const double FuelThresholdLb = 40.0;

    public const int MinPassengers = 3;

    public const string LoadFuelAndPassengersMessage = "Please load fuel and passengers via the iniEFB";
    public const string LoadFuelMessage = "Please load fuel via the iniEFB";
    public const string LoadPassengersMessage = "Please load passengers via the iniEFB";

    public static string CheckFuel(AircraftState state, FlightPlan plan)
    {
        // Warns only when the fuel key exists and holds more than 500 lb below block fuel, e.g.
        // block 8000 and quantity 7400 gives 7400 < 7500, so a warning.
        if (plan?.BlockFuelLb is double blockFuel && blockFuel > 0.0 && state.Contains(StringTable.FuelQuantityKey()) && state[StringTable.FuelQuantityKey()] < blockFuel - 500.0)
        {
            return StringTable.FuelWarning();
        }

        return null;
    }

    public static string CheckPassengers(AircraftState state, FlightPlan plan, int? loadedPassengers)
    {
        if (!(plan?.Passengers is int { } passengers && passengers > 0))
        {
            return null;
        }

        passengers = Math.Min(passengers, 10);
        // A known loaded count decides the result alone, without reading seats.
        if (loadedPassengers is int loaded)
        {
            if (loaded < passengers)
            {
                return StringTable.PassengersWarning();
            }

            return null;
        }

        // Seats 3 to 16 that exist feed the total load, with negative readings clamped to 0; if
        // none exist the check passes.
        System.Collections.Generic.List<double> seatLoads = Enumerable.Range(3, 14)
            .Where(seat => state.Contains(StringTable.SeatKeyPrefix() + seat))
            .Select(seat => Math.Max(0.0, state[StringTable.SeatKeyPrefix() + seat]))
            .ToList();
        if (seatLoads.Count == 0)
        {
            return null;
        }

        // Only seats 5 to 14 reading at least 40 count as occupied.
        int occupiedSeats = Enumerable.Range(5, 10).Count(seat => state.Contains(StringTable.SeatKeyPrefix() + seat) && state[StringTable.SeatKeyPrefix() + seat] >= 40.0);
        double totalLoad = Enumerable.Sum(seatLoads);
        // Too few occupied seats are excused once the total load reaches 90% of a positive planned
        // payload, e.g. payload 1000 needs 900.
        if (occupiedSeats < passengers && !(plan.PayloadLb is double payload && payload > 0.0 && totalLoad >= payload * 0.9))
        {
            return StringTable.PassengersWarning();
        }

        return null;
    }

    public static string Validate(AircraftState state, FlightPlan plan, int? loadedPassengers)
    {
        string fuelMessage = PayloadChecks.CheckFuel(state, plan);
        string passengerMessage = PayloadChecks.CheckPassengers(state, plan, loadedPassengers);
        if (fuelMessage != null)
        {
            if (passengerMessage == null)
            {
                return fuelMessage;
            }

            return StringTable.FuelAndPassengersWarning();
        }

        return passengerMessage;
    }
}
