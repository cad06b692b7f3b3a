using App.Text;

namespace App.Efb;

/// <summary>The simulator variables JournalNotes reads, under the keys the rest of the program uses.</summary>
public static class Var
{
    public static string Latitude => StringTable.LatitudeKey();
    public static string Longitude => StringTable.LongitudeKey();
    public static string OverFuelQuantity => StringTable.FuelQuantityKey();
}

/// <summary>The fixed words of the METAR texts.</summary>
public static class Strings
{
    public const string CALM = "calm";
    public const string VARY = "VRB";
    public const string GUST = "G";
    public const string NOCEIL = "no ceiling";
    public const string CEIL_UK = "ceiling unknown";
}
