using Aircraft.CabinSound;
using App.Efb;
using Xunit;

public class FlightLogTests
{
    [Fact]
    public void SamplesWrittenByTheLogAreReadBackUnderTheirNames()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        using (var log = new LogWriter(folder, ["ALT", "IAS"]))
        {
            log.WriteSample(new AircraftState(TimeSpan.FromSeconds(10), new Dictionary<string, double> { ["ALT"] = 1500, ["IAS"] = 140 }));
            log.WriteSample(new AircraftState(TimeSpan.FromSeconds(10.5), new Dictionary<string, double> { ["ALT"] = 1600 }));
            log.WriteSample(new AircraftState(TimeSpan.FromSeconds(12), new Dictionary<string, double> { ["ALT"] = 1700 }));
        }
        // The sample at 10.5 s is not in the file, so three writes read back as two samples.
        var samples = LogReader.ParseSamples(File.ReadLines(Path.Combine(folder, "data.csv")), []).ToList();
        Assert.Equal(2, samples.Count);
        Assert.Equal(1500, samples[0]["ALT"]);
        Assert.Equal(140, samples[0]["IAS"]);
        Assert.Equal(1700, samples[1]["ALT"]);
        // A column with no value in a row reads back as NaN, not as absent.
        Assert.True(double.IsNaN(samples[1]["IAS"]));
        using (LogWriter.OpenExisting(folder, ["ALT", "IAS"])) { }
        // Reopening works only with the same columns. A different set throws.
        Assert.Throws<InvalidOperationException>(() => LogWriter.OpenExisting(folder, ["ALT"]));
        Directory.Delete(folder, true);
    }
}

public class PauseMonitorTests
{
    [Fact]
    public void RoutePointsAreUpperCasedAndListedOnce()
    {
        var plan = new FlightPlan { Destination = "lfpg", DestinationLat = 49, DestinationLon = 2.5, Alternate = "LFPO", AlternateLat = 48.7, AlternateLon = 2.4, Origin = "LFPG", OriginLat = 49, OriginLon = 2.5 };
        // "lfpg" is upper-cased, and since origin and destination match it is listed once.
        Assert.Equal(["LFPG", "LFPO"], FlightPauseMonitor.GetRoutePoints(plan).Select(p => p.ident));
        Assert.Empty(FlightPauseMonitor.GetRoutePoints(null));
    }
}
