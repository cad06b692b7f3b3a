/*
 * Runs a local HTTP and WebSocket server. It serves static files from a web root, two in-memory
 * text documents and a loopback-only status and command pair, and can add a raw TCP listener for
 * same-network devices that must present an access token. Both listeners hand sockets to
 * HandleSocketAsync. It registers a Client, starts that client's SendLoopAsync to drain its
 * bounded Outbox, and pushes each received text message onto Inbox as a (role, line) pair. Among
 * clients of the GetText229 role, one is held as primary under _primarySync, and only its messages
 * are queued in full. Nothing here calls MaintainClients, so replacing a silent primary depends on
 * the owner calling it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.IO;
using System.Threading.Channels;
using Advisories;
using App.Text;

namespace App;

public sealed class BridgeServer : IDisposable
{
    private readonly HttpListener _http = new();
    /// <summary>
    /// Keyed by the socket instance. An entry is added when a socket is accepted and removed in
    /// HandleSocketAsync's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<WebSocket, Client> _clients = new();
    /// <summary>
    /// Many receive loops enqueue here concurrently without a lock. The owner consumes it through
    /// Inbox.
    /// </summary>
    private readonly ConcurrentQueue<(string Role, string Line)> _inbox = new();

    // same-LAN tablet listener
    private TcpListener? _lanListener;
    /// <summary>
    /// Read only by StartLan when it creates the listener, so changing TabletBind while the
    /// listener runs has no effect until the next StartLan.
    /// </summary>
    private IPAddress _lanBind = IPAddress.Any;   // Any = every NIC
    private readonly string _webRoot;
    private readonly int _port;
    private int _tabletPort;                      // port _lanListener actually bound; 0 when off
    public IPAddress TabletBind { get => _lanBind; set => _lanBind = value; }
    public int TabletPort { get => _tabletPort; private set => _tabletPort = value; }
    /// <summary>
    /// StopLan clears _lanListener, so this turns false as soon as stopping begins.
    /// </summary>
    public bool LanOn => _lanListener != null;
    /// <summary>
    /// IsSimulated is set only for sockets upgraded on the LAN listener, so this counts LAN-side
    /// clients.
    /// </summary>
    public int RemoteClients => _clients.Values.Count(c => c.IsSimulated);

    private readonly DeviceAttach.AttemptLimiter _hotspot = new();   // failed-token tracker for LAN clients
    /// <summary>
    /// While null, every LAN request gets 403. Each request reads it once into a local, so a
    /// concurrent change cannot mix two values within one request.
    /// </summary>
    public volatile string? AccessToken;
    public volatile string LandingPage = StringTable.DefaultLandingPage();
    public volatile string VersionInfo = StringTable.GetText33();
    /// <summary>
    /// Set when a GetText229-role request is refused for its origin. Cleared when a client of that
    /// role connects successfully.
    /// </summary>
    public volatile string? RejectedOrigin;

    /// <summary>
    /// 4194304 bytes is 4 MiB. A message that grows past this ends its receive loop, which drops
    /// the connection.
    /// </summary>
    public const int MaxMessageBytes = 4194304;
    public static readonly TimeSpan PrimaryTimeout = TimeSpan.FromSeconds(5);

    // Hub client whose messages are taken in full; the other hubs only pass standby-prefixed lines.
    private Client? _primaryClient;
    /// <summary>
    /// Guards the choice of _primaryClient in ChoosePrimary and the staleness test in
    /// MaintainClients.
    /// </summary>
    private readonly object _primarySync = new();
    /// <summary>
    /// MinValue makes the first routine check in MaintainClients run at once. After that it runs at
    /// most every 5 seconds.
    /// </summary>
    private DateTime _nextPrimaryCheck = DateTime.MinValue;
    /// <summary>
    /// Each distinct rejected origin is logged only once. A missing Origin header is stored under
    /// the GetText33 key.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _loggedOrigins = new();

    public BridgeServer(string webRoot, int port)
    {
        // Normalises the root to a full path with exactly one trailing separator, which the prefix
        // check in file serving relies on. For example, "/srv/www" and "/srv/www/" both become
        // "/srv/www/", and then "/srv/wwwx/a" fails the StartsWith test.
        _webRoot = Path.GetFullPath(webRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        _port = port;
        // Two prefixes on the same port, each built from StringTable parts around the port number.
        _http.Prefixes.Add(StringTable.GetText83() + port + StringTable.GetText84());
        _http.Prefixes.Add(StringTable.LoopbackPrefix() + port + StringTable.GetText84());
    }

    public ConcurrentQueue<(string Role, string Line)> Inbox => _inbox;
    public int Port => _port;
    public int SimClients => _clients.Count(kv => kv.Value.Role == StringTable.GetText229());

    // Localhost-only hub control surface. Log records, HubStatusJson serves the status snapshot, HubCommand runs a command.
    public Action<string>? Log { get; set; }
    public Func<string>? HubStatusJson { get; set; }
    public Func<string, bool>? HubCommand { get; set; }

    // sent to a hub client when it becomes primary
    public string? OnPrimary { get; set; }

    /// <summary>
    /// Returns the name of the first GetText229-role client whose DeviceId equals BootDeviceId and
    /// whose name is non-empty, or null if there is none.
    /// </summary>
    public string? EfbBoot => _clients.Values.FirstOrDefault(c => c.Role == StringTable.GetText229() && c.DeviceId == StringTable.BootDeviceId() && c.DeviceName.Length > 0)?.DeviceName;

    /// <summary>
    /// True only while a primary exists and its DeviceName is empty.
    /// </summary>
    public bool OldBridge => _primaryClient is { } primary && primary.DeviceName.Length == 0;

    public void Start()
    {
        // Exceptions from starting the listener reach the caller. Accepting then continues on the
        // thread pool, and Start returns at once.
        _http.Start();
        _ = Task.Run(() => AcceptHttpAsync(_http));
    }

    private async Task AcceptHttpAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // A failure here is either the listener shutting down or a transient error. The catch
            // tells them apart by checking IsListening.
            try { ctx = await listener.GetContextAsync(); }
            catch
            {
                bool listening;
                // IsListening can itself throw after Close, which counts as stopped.
                try { listening = listener.IsListening; } catch { listening = false; }
                if (!listening) break;
                // The short pause keeps a repeating error from spinning the loop.
                await Task.Delay(200);
                continue;
            }
            // Each request runs on its own task, so a slow client cannot hold up accepting.
            _ = Task.Run(() => HandleHttpAsync(ctx));
        }
    }

    public static bool CanListenOn(string? origin, int port) => DeviceAttach.IsAllowedOrigin(origin, port);

    private async Task HandleHttpAsync(HttpListenerContext ctx)
    {
        // Closes the response after writing, so callers must set StatusCode before calling it.
        async Task WriteTextAsync(string contentType, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            ctx.Response.ContentType = contentType;
            ctx.Response.AddHeader(StringTable.CacheControlHeader(), StringTable.NoStore());
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }

        try
        {
            string? origin = ctx.Request.Headers[StringTable.OriginHeader()];
            // The origin check comes before all routing, so a refused origin gets 403 for files,
            // the socket path and the hub endpoints alike.
            if (!CanListenOn(origin, Port))
            {
                if (_loggedOrigins.TryAdd(origin ?? StringTable.GetText33(), true))
                    Log?.Invoke(StringTable.OriginRejectedLogPrefix() + origin + StringTable.OriginRejectedLogSuffix());
                // Only requests of the GetText229 role record the refused origin for the owner to
                // read.
                if (ctx.Request.QueryString[StringTable.RoleQueryKey()] == StringTable.GetText229()) RejectedOrigin = origin;
                ctx.Response.StatusCode = 403;
                ctx.Response.Close();
                return;
            }
            // The origin is echoed only when the header is present. Vary marks the response as
            // dependent on Origin for caches.
            if (!string.IsNullOrEmpty(origin))
            {
                ctx.Response.AddHeader(StringTable.AllowOriginHeader(), origin);
                ctx.Response.AddHeader(StringTable.VaryHeader(), StringTable.OriginHeader());
            }

            if (ctx.Request.IsWebSocketRequest && ctx.Request.Url!.AbsolutePath == StringTable.SocketPath())
            {
                // Any role query other than an exact GetText229 match becomes GetText275, so only
                // two roles ever reach HandleSocketAsync from this path.
                string role = ctx.Request.QueryString[StringTable.RoleQueryKey()] == StringTable.GetText229() ? StringTable.GetText229() : StringTable.GetText275();
                string deviceId = ctx.Request.QueryString[StringTable.DeviceIdQueryKey()] ?? StringTable.GetText33();
                string deviceName = ctx.Request.QueryString[StringTable.DeviceNameQueryKey()] ?? StringTable.GetText33();
                var wsContext = await ctx.AcceptWebSocketAsync(subProtocol: null);
                if (role == StringTable.GetText229()) RejectedOrigin = null;
                // Awaiting keeps this request task alive for the whole life of the socket.
                await HandleSocketAsync(wsContext.WebSocket, role, deviceId, deviceName, false);
                return;
            }

            string path = ctx.Request.Url!.AbsolutePath;
            if (path == StringTable.HubStatusPath() || path == StringTable.HubCommandPath())
            {
                // All three conditions must hold before the method is checked: a local request, no
                // Origin header and the exact request header value. Otherwise the result is 403.
                if (!ctx.Request.IsLocal || !string.IsNullOrEmpty(origin) || ctx.Request.Headers[StringTable.HubRequestHeader()] != StringTable.HubRequestHeaderValue())
                {
                    ctx.Response.StatusCode = 403;
                    ctx.Response.Close();
                    return;
                }
                if (path == StringTable.HubStatusPath() && ctx.Request.HttpMethod == StringTable.MethodGet())
                {
                    // The delegate is copied to a local, so a concurrent reset to null between the
                    // check and the call cannot throw.
                    var status = HubStatusJson;
                    if (status == null)
                    {
                        ctx.Response.StatusCode = 503;
                        await WriteTextAsync(StringTable.JsonContentType(), StringTable.UnavailableBody());
                        return;
                    }
                    await WriteTextAsync(StringTable.JsonContentType(), status());
                    return;
                }
                if (path == StringTable.HubCommandPath() && ctx.Request.HttpMethod == StringTable.MethodPost())
                {
                    var command = HubCommand;
                    if (command == null)
                    {
                        ctx.Response.StatusCode = 503;
                        await WriteTextAsync(StringTable.JsonContentType(), StringTable.UnavailableBody());
                        return;
                    }
                    // A missing command query passes GetText33 to the callback. Its bool result
                    // maps to status 200 or 400 and a matching body.
                    string cmd = ctx.Request.QueryString[StringTable.CommandQueryKey()] ?? StringTable.GetText33();
                    bool ok = command(cmd);
                    ctx.Response.StatusCode = ok ? 200 : 400;
                    await WriteTextAsync(StringTable.JsonContentType(), ok ? StringTable.CommandOkBody() : StringTable.CommandFailedBody());
                    return;
                }
                // A known hub path with the wrong method gets 405.
                ctx.Response.StatusCode = 405;
                ctx.Response.Close();
                return;
            }

            if (path == StringTable.LandingPath())
            {
                await WriteTextAsync(StringTable.JsonContentType(), LandingPage);
                return;
            }
            if (path == StringTable.VersionPath())
            {
                await WriteTextAsync(StringTable.TextContentType(), VersionInfo);
                return;
            }

            // GetFullPath resolves ".." after unescaping. For example, "/..%2Fsecret" becomes
            // "../secret", which resolves to "/srv/secret" under root "/srv/www/", fails the
            // prefix test and gets 404.
            string relative = Uri.UnescapeDataString(path.TrimStart('/'));
            if (relative.Length == 0) relative = StringTable.DefaultDocument();
            string full = Path.GetFullPath(Path.Combine(_webRoot, relative));
            // The comparison ignores case. A missing file and a path outside the root both give
            // 404.
            if (!full.StartsWith(_webRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            ctx.Response.ContentType = ContentTypeFor(full);
            ctx.Response.AddHeader(StringTable.CacheControlHeader(), StringTable.NoStore());
            byte[] bytes = await File.ReadAllBytesAsync(full);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
        catch
        {
            // Any failure aborts the response so the connection is not left open. Part of the
            // response may already have been sent.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    // Bind the first free candidate port; null on success or when already on, else the first bind failure.
    public string? StartLan()
    {
        // Calling this again while the listener runs does nothing and reports success.
        if (LanOn) return null;
        string? last = null;
        // Candidate ports are tried in the order NextSequence yields them. The ??= keeps only the
        // first bind failure's message.
        foreach (int p in DeviceAttach.NextSequence(Port))
        {
            var tcp = new TcpListener(TabletBind, p);
            try { tcp.Start(); }
            catch (SocketException e) { last ??= e.Message; continue; }
            // _lanListener must be assigned before the accept task starts, because AcceptLanAsync
            // loops only while the field still refers to its own listener.
            _lanListener = tcp; TabletPort = p;
            _ = Task.Run(() => AcceptLanAsync(tcp));
            return null;
        }
        // If no candidate yields a port at all, the PortsUnavailable text is returned instead of a
        // socket error.
        return last ?? StringTable.PortsUnavailable();
    }

    public void StopLan()
    {
        // Clearing the field before Stop makes the accept loop see the mismatch when
        // AcceptTcpClientAsync throws, so it exits instead of retrying.
        var l = _lanListener; _lanListener = null; TabletPort = 0;   // stop listening first
        try { l?.Stop(); } catch { }
        // Only LAN sockets are aborted. Clients from the HTTP listener stay connected.
        DisconnectAll();
    }

    // Force-close only the sockets that came in over the same-LAN listener.
    public void DisconnectAll()
    {
        // Aborting makes each receive loop throw, and its finally block then removes the client
        // and reruns the primary choice if needed.
        foreach (var c in _clients.Values.Where(c => c.IsSimulated))
        {
            try { c.Socket.Abort(); } catch { }
        }
    }

    private async Task AcceptLanAsync(TcpListener tcp)
    {
        // A listener replaced by a later StartLan ends its own loop through this identity check.
        while (_lanListener == tcp)
        {
            TcpClient c;
            try { c = await tcp.AcceptTcpClientAsync(); }
            catch { if (_lanListener != tcp) break; await Task.Delay(200); continue; }
            _ = Task.Run(() => HandleLanTcpAsync(c));
        }
    }

    private async Task HandleLanTcpAsync(TcpClient c)
    {
        try { await ServeLanTcpAsync(c); }
        catch { }   // truncated request / client vanished mid-read — nothing to answer
        finally { c.Dispose(); }
    }

    private async Task ServeLanTcpAsync(TcpClient c)
    {
        // With NoDelay set, small WebSocket frames are sent without waiting for more data.
        c.NoDelay = true;
        var s = c.GetStream();
        // This address string is the key for the failed-attempt limiter.
        string remote = (c.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? StringTable.UnknownAddress();

        // Writes a status line and headers with an exact Content-Length, then the body, then
        // flushes. Extra header text goes after the fixed lines, and the redirect caller appends
        // HeaderTail to its own extra text.
        async Task WriteResponseAsync(int statusCode, string statusText, string contentType, byte[] body, string? extra = null)
        {
            string header = StringTable.HttpStatusPrefix() + statusCode + StringTable.StatusSeparator() + statusText
                + StringTable.ContentTypeLine() + contentType
                + StringTable.ContentLengthLine() + body.Length
                + StringTable.FixedHeaderLines() + (extra ?? StringTable.GetText33()) + StringTable.HeaderTail();
            await s.WriteAsync(Encoding.ASCII.GetBytes(header));
            await s.WriteAsync(body);
            await s.FlushAsync();
        }

        // Request line + headers only, bounded in size and time.
        var head = new MemoryStream();
        // Reading one byte at a time takes nothing from the stream beyond the blank line. After an
        // upgrade, the WebSocket reads from this same stream.
        var one = new byte[1];
        // The 15 seconds cover the whole header. A timeout throws, HandleLanTcpAsync swallows it,
        // and the connection closes with no response.
        var hcTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            while (true)
            {
                // The 16384-byte cap is checked before every read, so the header can never grow
                // past that size.
                if (head.Length >= 16384) return;  // silently drop (no 400 written)
                if (await s.ReadAsync(one, hcTimeout.Token) == 0) return;
                head.WriteByte(one[0]);
                // GetBuffer avoids a copy, but only indexes below Length are valid. The test looks
                // for the bytes 13 10 13 10 (CR LF CR LF) at the end.
                byte[] buf = head.GetBuffer();
                long len = head.Length;
                if (len >= 4 && buf[len - 4] == 13 && buf[len - 3] == 10 && buf[len - 2] == 13 && buf[len - 1] == 10) break;
            }
        }
        finally { hcTimeout.Dispose(); }

        var req = DeviceAttach.ParseRequest(Encoding.ASCII.GetString(head.ToArray()));
        // Anything that fails to parse, or any method other than GET, gets 400.
        if (req == null || req.Method != StringTable.MethodGet())
        {
            await WriteResponseAsync(400, StringTable.BadRequest(), StringTable.PlainContentType(), Array.Empty<byte>());
            return;
        }

        string? gate = AccessToken;
        if (gate == null) { await WriteResponseAsync(403, StringTable.Forbidden(), StringTable.PlainContentType(), Array.Empty<byte>()); return; }
        // Unlike CanListenOn, this overload checks the origin against the request's Host header
        // value rather than the port.
        if (!DeviceAttach.IsAllowedOrigin(req.GetHeader(StringTable.OriginHeader()), req.GetHeader(StringTable.HostHeader()) ?? StringTable.GetText33()))
        {
            await WriteResponseAsync(403, StringTable.Forbidden(), StringTable.PlainContentType(), Array.Empty<byte>());
            return;
        }

        var now = DateTime.UtcNow;
        // A matching cookie code skips the token flow and goes straight on to the upgrade or file
        // serving.
        if (!DeviceAttach.SecureEquals(gate, DeviceAttach.ExtractCode(req.GetHeader(StringTable.CookieHeader()))))
        {
            req.Query.TryGetValue(StringTable.TokenQueryKey(), out var giveTok);
            // The lock state is read before the token is compared, so a limited address is refused
            // even with the right token.
            bool locked = _hotspot.IsLimited(remote, now);
            if (!locked && giveTok != null && DeviceAttach.SecureEquals(gate, giveTok))
            {
                Log?.Invoke(StringTable.TokenLoginLogPrefix() + remote + StringTable.TokenLoginLogSuffix());
                // A correct token gets a 302 whose extra header carries WrapCode(gate), and
                // nothing else is served on this request.
                await WriteResponseAsync(302, StringTable.Found(), StringTable.PlainContentType(), Array.Empty<byte>(), StringTable.TokenRedirectPrefix() + DeviceAttach.WrapCode(gate) + StringTable.HeaderTail());
                return;
            }
            // Only a wrong token counts as a failed attempt. The lock state is read again so the
            // login page shows the lockout at once. Requests without a token are not counted.
            if (!locked && giveTok != null)
            {
                _hotspot.RecordAttempt(remote, now);
                locked = _hotspot.IsLimited(remote, now);
            }
            string page = req.Path;
            // The root and login paths get the login page with 200. Any other path gets an empty
            // 401.
            if (page == StringTable.GetText84() || page == StringTable.LoginPath())
                await WriteResponseAsync(200, StringTable.GetText160(), StringTable.HtmlContentType(), Encoding.UTF8.GetBytes(DeviceAttach.LoginPage(giveTok != null, locked)));
            else
                await WriteResponseAsync(401, StringTable.Unauthorized(), StringTable.PlainContentType(), Array.Empty<byte>());
            return;
        }

        // WebSocket upgrade done by hand (RFC 6455).
        if (req.Path == StringTable.SocketPath() && req.IsWebSocket && req.GetHeader(StringTable.WebSocketKeyHeader()) is { } key)
        {
            // HashValue(key) supplies the accept value placed between the fixed prefix and suffix
            // of the handshake response.
            string resp = StringTable.UpgradeResponsePrefix() + DeviceAttach.HashValue(key) + StringTable.UpgradeResponseSuffix();
            await s.WriteAsync(Encoding.ASCII.GetBytes(resp));
            await s.FlushAsync();
            // The socket is created as the server end, with no subprotocol and a 30-second
            // keep-alive interval.
            var ws = WebSocketProtocol.CreateFromStream(s, true, null, TimeSpan.FromSeconds(30));
            // LAN sockets always get the GetText275 role and IsSimulated true, so they never take
            // part in primary selection.
            await HandleSocketAsync(ws, StringTable.GetText275(), StringTable.GetText33(), StringTable.GetText33(), true);
            return;
        }

        var (code, type, body) = ResolveFile(req.Path);
        await WriteResponseAsync(code, code == 200 ? StringTable.GetText160() : StringTable.NotFound(), type, body);
    }

    /// <summary>
    /// Mirrors the file routing of HandleHttpAsync, but reads synchronously, uses the path exactly
    /// as ParseRequest returned it and returns the result as a tuple.
    /// </summary>
    private (int Code, string Type, byte[] Body) ResolveFile(string path)
    {
        if (path == StringTable.LandingPath())
            return (200, StringTable.JsonContentType(), Encoding.UTF8.GetBytes(LandingPage));
        if (path == StringTable.VersionPath())
            return (200, StringTable.TextContentType(), Encoding.UTF8.GetBytes(VersionInfo));
        string relative = path.TrimStart('/');
        if (relative.Length == 0) relative = StringTable.DefaultDocument();
        string full = Path.GetFullPath(Path.Combine(_webRoot, relative));
        // Uses the same containment test against the normalised root.
        if (!full.StartsWith(_webRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            return (404, StringTable.PlainContentType(), Array.Empty<byte>());
        return (200, ContentTypeFor(full), File.ReadAllBytes(full));
    }

    private static string ContentTypeFor(string file)
    {
        // The extension is lowercased first, so ".PNG" matches the PNG case. Unmatched extensions
        // fall back to BinaryContentType.
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == StringTable.HtmlExtension()) return StringTable.HtmlContentType();
        if (ext == StringTable.GetText182()) return StringTable.CssContentType();
        if (ext == StringTable.JsExtension()) return StringTable.JsContentType();
        if (ext == StringTable.PngExtension()) return StringTable.PngContentType();
        if (ext == StringTable.SvgExtension()) return StringTable.SvgContentType();
        if (ext == StringTable.IconExtension()) return StringTable.IconContentType();
        return StringTable.BinaryContentType();
    }

    // Client roster entry plus its own drainer; the receive loop feeds Inbox.
    private async Task HandleSocketAsync(WebSocket ws, string role, string deviceId, string deviceName, bool isSimulated = false)
    {
        var tracked = new Client { Socket = ws, Role = role, DeviceId = deviceId, DeviceName = deviceName, IsSimulated = isSimulated };
        // The client is registered before ChoosePrimary runs, so a newly connected GetText229-role
        // client is already a candidate.
        _clients[ws] = tracked;
        _ = Task.Run(() => SendLoopAsync(tracked));
        if (role == StringTable.GetText229()) ChoosePrimary(false);
        else if (LandingPage.Length > 2) Send(tracked, LandingPage);
        // Frames of up to 64 KiB are read into this buffer and collected in message until
        // EndOfMessage.
        var buffer = new byte[65536];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // A close frame returns straight into the finally block's cleanup.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > MaxMessageBytes) return;
                } while (!result.EndOfMessage);

                // This is refreshed on every complete message from every client, and
                // MaintainClients and the forced switch use it.
                tracked.LastSeenUtc = DateTime.UtcNow;
                string line = Encoding.UTF8.GetString(message.ToArray());
                // Compares by reference to the current primary. Non-primary GetText229-role
                // clients get only StandbyCommandPrefix lines queued, and the rest are dropped.
                if (role == StringTable.GetText229() && !ReferenceEquals(tracked, _primaryClient))
                {
                    if (line.StartsWith(StringTable.StandbyCommandPrefix(), StringComparison.Ordinal)) Inbox.Enqueue((role, line));
                    continue;
                }
                Inbox.Enqueue((role, line));
            }
        }
        catch { }  // client closed or socket failed
        finally
        {
            // Removal comes before the final ChoosePrimary so the leaving client is not picked
            // again. TryComplete lets SendLoopAsync end after it drains.
            _clients.TryRemove(ws, out _);
            tracked.Outbox.Writer.TryComplete();
            try
            {
                ws.Abort();
                ws.Dispose();
            }
            catch { }
            if (role == StringTable.GetText229()) ChoosePrimary(false);
        }
    }

    public bool HasClient(string deviceId) =>
        _clients.Values.Any(c => c.Role == StringTable.GetText229() && c.Socket.State == WebSocketState.Open && string.Equals(c.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

    public bool BroadcastToHubs(string message)
    {
        // The message is encoded once and the same array goes to every outbox. The result is true
        // if at least one outbox accepted it.
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        bool sent = false;
        foreach (var c in _clients.Values)
            if (c.Role == StringTable.GetText229()) sent |= TryPush(c, bytes);
        return sent;
    }

    public bool SendToRole(string role, string message)
    {
        // For the GetText229 role, only the current primary receives the message. Other roles go
        // to every matching client.
        if (role == StringTable.GetText229())
        {
            var primary = _primaryClient;
            return primary != null && Send(primary, message);
        }
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        bool sent = false;
        foreach (var c in _clients.Values)
            if (c.Role == role) sent |= TryPush(c, bytes);
        return sent;
    }

    public void WaitForDrain(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 20 ms until no open socket has queued messages or the deadline passes. It
        // blocks the calling thread.
        while (DateTime.UtcNow < deadline && _clients.Values.Any(c => c.Socket.State == WebSocketState.Open && c.Outbox.Reader.Count > 0))
            Thread.Sleep(20);
        // The fixed 150 ms wait covers a message already taken from the channel whose SendAsync
        // may still be in progress.
        Thread.Sleep(150);
    }

    private void ChoosePrimary(bool force = false)
    {
        List<(Client Client, bool Primary)> updates;
        Client? oldPrimary, newPrimary;
        // The choice is made under the lock, while the marker sends happen after it is released.
        lock (_primarySync)
        {
            oldPrimary = _primaryClient;
            var hubs = _clients.Values.Where(c => c.Role == StringTable.GetText229() && c.Socket.State == WebSocketState.Open).ToList();
            bool switched = false;
            // A forced switch needs at least two open hubs and picks the most recently heard one
            // other than the current primary. For example, if A is primary and silent, B was heard
            // 1 s ago and C 3 s ago, B wins.
            if (force && _primaryClient is { } oldClient && hubs.Count > 1)
            {
                _primaryClient = hubs.Where(c => !ReferenceEquals(c, oldClient)).OrderByDescending(c => c.LastSeenUtc).First();
                // Resetting LastSeenUtc stops the new primary from counting as stale on the next
                // check.
                _primaryClient.LastSeenUtc = DateTime.UtcNow;
                switched = true;
            }
            // Otherwise the current primary is kept unless its socket is closed or it has left the
            // roster. In that case the first open hub in enumeration order replaces it.
            if (!switched && (_primaryClient == null || _primaryClient.Socket.State != WebSocketState.Open || !_clients.ContainsKey(_primaryClient.Socket)))
            {
                _primaryClient = hubs.FirstOrDefault();
                if (_primaryClient != null) _primaryClient.LastSeenUtc = DateTime.UtcNow;
            }
            // Every GetText229-role client gets a marker, but TryPush refuses clients whose socket
            // is no longer open.
            updates = _clients.Values.Where(c => c.Role == StringTable.GetText229()).Select(c => (c, ReferenceEquals(c, _primaryClient))).ToList();
            newPrimary = _primaryClient;
        }
        foreach (var (c, primary) in updates)
            Send(c, primary ? StringTable.PrimaryMarker() : StringTable.StandbyMarker());

        // OnPrimary goes only to a newly chosen primary, after its marker.
        if (newPrimary != null && !ReferenceEquals(newPrimary, oldPrimary) && OnPrimary is { } onPrimary)
            Send(newPrimary, onPrimary);
    }

    public void MaintainClients()
    {
        // Switch away from a primary silent past PrimaryTimeout while another hub is open.
        var now = DateTime.UtcNow;
        bool stale;
        lock (_primarySync)
        {
            // With a single open hub, the primary is never counted as stale, however long it stays
            // silent.
            stale = _primaryClient is { } p && now - p.LastSeenUtc > PrimaryTimeout && _clients.Values.Count(c => c.Role == StringTable.GetText229() && c.Socket.State == WebSocketState.Open) > 1;
        }
        if (stale)
        {
            ChoosePrimary(force: true);
            // A forced switch also puts off the routine check for 5 seconds.
            _nextPrimaryCheck = now.AddSeconds(5);
            return;
        }
        if (now < _nextPrimaryCheck) return;
        _nextPrimaryCheck = now.AddSeconds(5);
        // Every 5 seconds this reruns the unforced choice while any GetText229-role client is
        // registered.
        if (SimClients > 0) ChoosePrimary(false);
    }

    // ---- Transport ----------------------------------------------------------

    private static bool Send(Client c, string line) => TryPush(c, Encoding.UTF8.GetBytes(line));

    /// <summary>
    /// Refuses closed sockets. Because the channel uses DropOldest, TryWrite on a full outbox still
    /// succeeds and discards the oldest queued message.
    /// </summary>
    private static bool TryPush(Client c, byte[] msg) => c.Socket.State == WebSocketState.Open && c.Outbox.Writer.TryWrite(msg);

    // Serialized drainer: a dead tablet's stalled SendAsync can't stall everyone else's delivery.
    private static async Task SendLoopAsync(Client client)
    {
        try
        {
            // The outer loop waits for data and the inner loop drains it. Both end once the outbox
            // is completed and empty.
            while (await client.Outbox.Reader.WaitToReadAsync())
            while (client.Outbox.Reader.TryRead(out var msg))
            {
                if (client.Socket.State != WebSocketState.Open) return;
                // Each send gets 3 seconds. A timeout throws into the catch, which aborts the
                // socket and so ends its receive loop too.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.Socket.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, cts.Token);
            }
        }
        catch
        {
            try { client.Socket.Abort(); } catch { }
        }
    }

    public void Dispose()
    {
        try
        {
            // The HTTP listener stops first, then StopLan closes the LAN listener and aborts LAN
            // sockets.
            _http.Stop();
            _http.Close();
        }
        catch { }
        StopLan();
    }

    private sealed class Client
    {
        public required WebSocket Socket;
        public required string Role;
        public bool IsSimulated;
        public string DeviceId = StringTable.GetText33();
        public string DeviceName = StringTable.GetText33();
        public DateTime LastSeenUtc = DateTime.UtcNow;
        /// <summary>
        /// Holds up to 64 queued messages, and the oldest is dropped when full. SingleReader
        /// matches SendLoopAsync being this channel's only reader.
        /// </summary>
        public readonly Channel<byte[]> Outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    }
}
