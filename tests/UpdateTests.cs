using System.Net;
using System.Net.Sockets;
using Advisories;
using App;
using App.Text;
using Xunit;

public class UpdateCheckTests
{
    /// <summary>A manifest served on this machine, as the settings' update address would point at it.</summary>
    static (HttpListener Server, string Url) Serve(string body)
    {
        // Binding port 0 lets the system pick a free port, which is released for HttpListener to
        // take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        string url = $"http://127.0.0.1:{port}/";
        server.Prefixes.Add(url);
        server.Start();
        // Answers exactly one request and then closes, so each server serves one check.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });
        // The prefix must end in a slash; the manifest name is added only to the returned address.
        return (server, url + "version.json");
    }

    [Fact]
    public async Task AnUnreadableManifestIsReportedAsSuch()
    {
        var (server, url) = Serve("{\"nothing\": true}");
        var result = await UpdateChecker.CheckForUpdateAsync(url, "1.0.0.0");
        server.Stop();
        Assert.False(result.Available);
        Assert.Equal(StringTable.Nu(), result.Message);
        Assert.Null(result.Url);
        // A file address gets the same message as a manifest that cannot be read.
        Assert.Equal(StringTable.Nu(), (await UpdateChecker.CheckForUpdateAsync("file:///etc/passwd")).Message);
    }

    [Fact]
    public async Task InstallerIsDownloadedOnlyFromAnInstallableManifest()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // An http installer address is refused before anything is written, so the folder is never
        // created.
        var refused = await UpdateChecker.InstallUpdateAsync(new UpdateInfo("1.3.0", null, "http://example.org/setup" + StringTable.aeh(), StringTable.aeI(), null), folder);
        Assert.Equal((null, StringTable.NW()), refused);
        Assert.False(Directory.Exists(folder));
        var log = new List<string>();
        // Nothing is expected to listen on port 1, so the download fails and the failure is
        // logged.
        var unreachable = await UpdateChecker.InstallUpdateAsync(new UpdateInfo("1.3.0", null, "https://127.0.0.1:1/setup" + StringTable.aeh(), StringTable.aeI(), null), folder, null, log.Add);
        Assert.Null(unreachable.path);
        Assert.Equal(UpdateInfo.FormatCountMessage(null, true), unreachable.error);
        Assert.Contains(log, line => line.StartsWith(StringTable.nB()));
        Directory.Delete(folder, true);
    }
}
