using Advisories;
using App;
using App.Text;
using Xunit;

public class HubTests
{
    [Fact]
    public void LocalHubTakesRequestsWithoutOriginOrFromItsOwnPort()
    {
        // A request without an origin is allowed.
        Assert.True(BridgeServer.CanListenOn(null, 8080));
        Assert.True(BridgeServer.CanListenOn(StringTable.LocalOrigin() + 8080, 8080));
        // The host part matches whatever its case. Only the port must equal the hub's own.
        Assert.True(BridgeServer.CanListenOn(StringTable.LoopbackOrigin().ToUpperInvariant() + 8080, 8080));
        // A local origin on another port, or any foreign host, is refused.
        Assert.False(BridgeServer.CanListenOn(StringTable.LocalOrigin() + 9090, 8080));
        Assert.False(BridgeServer.CanListenOn("http://example.org", 8080));
    }

    [Fact]
    public void LoginPageAsksForTheCodeAndSaysWhyItAsksAgain()
    {
        Assert.Contains(StringTable.LoginPrompt(), DeviceAttach.LoginPage(false, false));
        Assert.Contains(StringTable.LoginWrongCodeNote(), DeviceAttach.LoginPage(true, false));
        Assert.Contains(StringTable.LoginLockedNote(), DeviceAttach.LoginPage(true, true));
        // The login page always carries the token query key, whether or not it is asking again.
        Assert.Contains(StringTable.TokenQueryKey(), DeviceAttach.LoginPage(false, false));
    }
}

public class RoutingClientTests
{
    [Fact]
    public async Task FailedLookupsAnswerNothingAndAreLogged()
    {
        var log = new List<string>();
        using var client = new RoutingClient(log.Add);
        Assert.Null(await client.Geocode("LFPG"));
        Assert.Empty(await client.SearchNames("LF"));
        Assert.Null(await client.FetchPlace("QQQ", true));
        Assert.Empty(await client.FetchBatch([" ", ""]));
        // Blank names are dropped, and "ab" and "AB" collapse into one upper-cased entry.
        Assert.Equal([("AB", StringTable.GetText33(), StringTable.GetText33())], await client.FetchBatch(["ab", "AB"]));
        Assert.Equal((null, StringTable.GetText1356()), await client.FetchRoute(" "));
        // Every failed lookup answers null, empty or false rather than throwing, and is written to
        // the log.
        Assert.False(await client.CheckReachable("LFPG", "EGLL"));
        Assert.Null(await client.FetchRoutes("LFPG", 0));
        Assert.Contains(log, line => line.StartsWith(StringTable.GetText1352()));
    }
}
