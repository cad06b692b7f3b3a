using Advisories;
using Xunit;

public class PairingTests
{
    [Fact]
    public void PairingCodeMatchesOnlyTheSameCode()
    {
        string code = DeviceAttach.GenerateCode();
        Assert.True(DeviceAttach.SecureEquals(code + " ", code));
        Assert.False(DeviceAttach.SecureEquals(code, code + " "));
        Assert.False(DeviceAttach.SecureEquals("", ""));
        Assert.False(DeviceAttach.SecureEquals(code, "x" + code));
    }

    [Fact]
    public void TenAttemptsInAMinuteLockOutUntilTheWindowEnds()
    {
        var limiter = new DeviceAttach.AttemptLimiter();
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        for (int i = 0; i < 9; i++) limiter.RecordAttempt("tablet", start.AddSeconds(i));
        Assert.False(limiter.IsLimited("tablet", start.AddSeconds(10)));
        limiter.RecordAttempt("tablet", start.AddSeconds(10));
        Assert.True(limiter.IsLimited("tablet", start.AddSeconds(30)));
        Assert.False(limiter.IsLimited("other", start.AddSeconds(30)));
        Assert.False(limiter.IsLimited("tablet", start.AddMinutes(1)));
    }
}

public class CountdownTests
{
    [Fact]
    public void CountdownCarriesRoundedSecondsIntoMinutes()
    {
        string sep = App.Text.StringTable.LoadString868(), format = App.Text.StringTable.LoadString90();
        Assert.Equal("2" + sep + 0.ToString(format), IsiAlignmentTracker.FormatCountdown(TimeSpan.FromSeconds(119.2)));
        Assert.Equal("1" + sep + 5.ToString(format), IsiAlignmentTracker.FormatCountdown(TimeSpan.FromSeconds(64.5)));
    }
}
