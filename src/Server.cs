using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;

namespace Bridge.Mobile;

/// <summary>
/// The phone side. One listener, two faces: pairing pages and frontend files go to every connection, the
/// tool itself and everything it runs go only to connections holding a device cookie. The PC's Wi-Fi address
/// plus the port are the whole connection string — nothing else is registered or contacted.
/// </summary>
internal sealed class Server : IDisposable
{
    public const int Port = 47443;
    public sealed record App(string Id, string Name, string Folder, string Entry, bool Offline, string Icon);

    private const int MaxHeader = 16 * 1024;
    private const int MaxBody = 64 * 1024;
    private const int MaxMessage = 2 * 1024 * 1024;     // an invoke is this wide at most; so is an answer
    private const int MaxConnections = 64;              // anyone on the network can knock
    private const string Cookie = "bridge_phone";

    private readonly TcpListener _listener;
    private readonly X509Certificate2? _certificate;
    private readonly string _host;       // the address in the address bar — what the PC shows and the check accepts
    private readonly string _pc;
    private readonly string _web;
    private readonly Phones _phones;
    private readonly Func<IReadOnlyList<App>> _apps;
    private readonly Func<string, string, JsonElement?, Task<JsonElement?>> _ask;
    private readonly CancellationTokenSource _stop = new();
    private int _open;
    private const string MobileId = "bridge-mobile";   // only the assets page, and only for phones
    private readonly ConcurrentDictionary<WebSocket, (string App, SemaphoreSlim Gate)> _links = new();

    public Server(IPAddress address, string host, string pc, X509Certificate2? certificate, string web, Phones phones,
        Func<IReadOnlyList<App>> apps, Func<string, string, JsonElement?, Task<JsonElement?>> ask)
    {
        _host = host; _pc = pc; _certificate = certificate; _web = web; _phones = phones; _apps = apps; _ask = ask;
        // The PC itself, over loopback, gets a port of its own.
        _listener = new TcpListener(address, address.Equals(IPAddress.Loopback) ? 47444 : Port);
        _listener.Start(16);
        _ = Accept();
    }

    // The certificate served, or null over plain HTTP.
    public X509Certificate2? Certificate => _certificate;

    public string Origin => (_certificate is null ? "http://" : "https://") + _host;

    private async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { break; }

            // Increment first, then compare, so two accepts racing at the limit can't both get in.
            // A refused client is counted back out at once.
            if (Interlocked.Increment(ref _open) > MaxConnections)      // a forgotten tab can't hold the listener
            {
                Interlocked.Decrement(ref _open);
                client.Dispose();
                continue;
            }
            _ = Task.Run(async () =>
            {
                // Expected network and cancel failures end the connection quietly. Only unexpected
                // ones are logged. The finally always frees the slot taken above.
                try { await Serve(client); }
                catch (Exception e) when (e is IOException or SocketException or AuthenticationException or OperationCanceledException or ObjectDisposedException or WebSocketException or InvalidOperationException) { }
                catch (Exception e) { Log.Warn($"server: {e.GetType().Name}: {e.Message}"); }
                finally { client.Dispose(); Interlocked.Decrement(ref _open); }
            });
        }
    }

    private async Task Serve(TcpClient client)
    {
        client.NoDelay = true;
        Stream stream = client.GetStream();
        using var hurry = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // The 15-second limit covers the TLS handshake, the header read, the pairing body and
        // plain replies. A link's receive loop doesn't use it.
        hurry.CancelAfter(TimeSpan.FromSeconds(15));        // a socket that's connected and silent isn't

        if (_certificate is not null)
        {
            var tls = new SslStream(stream, leaveInnerStreamOpen: false);
            // TLS 1.2 at least (Android's SignalR client), 1.3 too.
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
            }, hurry.Token);
            stream = tls;
        }

        await using (stream)
        {
            var request = await Request.Read(stream, hurry.Token);
            if (request is null) return;
            // Host must match exactly, ignoring case, including any port that _host carries. A
            // name that merely resolves to this PC is refused.
            if (!string.Equals(request.Header("host"), _host, StringComparison.OrdinalIgnoreCase))
            {
                await Reply(stream, 421, "text/plain", "Not this PC."u8.ToArray());     // DNS rebinding
                return;
            }
            // Find runs before routing, so every branch below sees the same phone, or null when
            // there's no cookie or no match.
            var phone = _phones.Find(request.CookieValue(Cookie));

            // POST is accepted only for /pair. Every other route is GET only.
            if (request.Method == "POST" && request.Path == "/pair") { await Pair(stream, request, hurry.Token); return; }
            if (request.Method != "GET") { await Reply(stream, 405, "text/plain", "Not allowed."u8.ToArray()); return; }
            if (request.Path.StartsWith("/theme/", StringComparison.Ordinal))     // same shape as the other face's; a named policy runs on top
            {
                // Everything after "/theme/" is the app id. MobileId is let through for any paired
                // phone without an app grant.
                var who = request.Path[7..];
                if (phone is null || (who != MobileId && !_apps().Any(a => a.Id == who && _phones.MayUse(phone, who))))
                { await Reply(stream, 403, "text/plain", "Not allowed."u8.ToArray()); return; }
                await Json(stream, 200, SharedTheme.Message(SharedTheme.Read(who)));
                return;
            }
            if (request.Path.StartsWith("/__theme/fonts/", StringComparison.Ordinal))
            {
                // A phone's view pulls the real design-system fonts just like the desktop view — but
                // only once it has paired: a pairing code in the Wi-Fi isn't grounds to hand out the set.
                var name = request.Path["/__theme/fonts/".Length..];
                // The name must match FontName before it reaches ThemePages, which keeps slashes
                // and dots out of the file lookup.
                string? font = phone is not null && FontName.IsMatch(name) ? ThemePages.FontFile(name) : null;
                if (font is null) { await Reply(stream, 404, "text/plain", "Not found."u8.ToArray()); return; }
                await Reply(stream, 200, "font/woff2", await File.ReadAllBytesAsync(font));
                return;
            }

            if (request.Path == "/me")
            {
                if (phone is null) { await Json(stream, 401, new { paired = false, pc = _pc }); return; }
                await Json(stream, 200, new
                {
                    paired = true, pc = _pc, name = phone.Name,
                    apps = _apps().Where(a => _phones.MayUse(phone, a.Id))
                                  .Select(a => new { a.Id, a.Name, a.Icon, a.Entry, a.Offline })
                });
                return;
            }
            if (request.Path.StartsWith("/link/", StringComparison.Ordinal))
            {
                var app = _apps().FirstOrDefault(a => a.Id == request.Path[6..]);
                // The API is same-origin, so the browser sends an Origin on every socket and the address is a
                // redirect target — a tab at an evil site redirects itself to an authed app and proxies that
                // app's whole API. Cookies don't cross origins; so the socket refuses to say it does.
                if (phone is null || app is null || !_phones.MayUse(phone, app.Id) || request.Header("origin") != Origin)
                    { await Reply(stream, 403, "text/plain", "Not allowed."u8.ToArray()); return; }
                await Link(stream, request, phone, app);
                return;
            }
            if (request.Path.StartsWith("/app/", StringComparison.Ordinal))
            {
                var rest = request.Path[5..];
                var slash = rest.IndexOf('/');
                // A slash is required after a non-empty id, so "/app/x" with no file part gets a
                // 403 rather than a lookup.
                var app = slash > 0 ? _apps().FirstOrDefault(a => a.Id == rest[..slash]) : null;
                if (phone is null || app is null || !_phones.MayUse(phone, app.Id))
                    { await Reply(stream, 403, "text/plain", "Not allowed."u8.ToArray()); return; }
                // Files are served from the folder that holds the app's entry file, not from
                // app.Folder itself.
                var root = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(app.Folder, app.Entry)))!;
                await File_(stream, root, rest[(slash + 1)..], framed: true);    // framed: an app's own files may be framed by the same origin
                return;
            }
            // Everything that matches no route falls through to the web folder, and "/" maps to
            // index.html.
            await File_(stream, _web, request.Path == "/" ? "index.html" : request.Path[1..], framed: false);
        }
    }

    // ---------------------------------------------------------------- Pairing

    private async Task Pair(Stream stream, Request r, CancellationToken hurry)
    {
        // Both a matching Origin and a JSON content type are required. A plain form post from
        // another page carries neither.
        if (r.Header("origin") != Origin || !(r.Header("content-type")?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ?? false))
        { await Reply(stream, 403, "text/plain", "Not allowed."u8.ToArray()); return; }

        string? key = null, name = null;
        try
        {
            using var body = JsonDocument.Parse(await r.Body(stream, MaxBody, hurry));
            if (body.RootElement.ValueKind == JsonValueKind.Object)
            {
                key = body.RootElement.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
                name = body.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            }
        }
        catch (JsonException) { }

        // Pair gives null for a missing, used or expired key. A bad or empty body leaves key null
        // and ends up here too.
        if (_phones.Pair(key, name) is not var (phone, cookie))
        { await Json(stream, 403, new { ok = false, error = "That pairing code is used up or too old. Show a new one on the PC." }); return; }

        // HttpOnly: the tude can't read it, not even deliberately. SameSite=Strict: nothing else a
        // phone's browser is already logged in to can reach it.
        var set = $"{Cookie}={cookie}; Path=/; Max-Age=63072000; HttpOnly; SameSite=Strict" + (_certificate is null ? "" : "; Secure");
        await Json(stream, 200, new { ok = true, pc = _pc, name = phone.Name }, cookie: set);
    }

    // ---------------------------------------------------------------- The link

    // The same bridge.invoke shapes as .NET's IpcHub and electrobun's IpcHub — a frontend meets
    // one contract no matter which shell it's in. An event is an id-less notice. Only this phone's tude, and
    // nothing it asks for below the apps list.
    private async Task Link(Stream stream, Request r, Phones.Phone phone, App app)
    {
        // A key of 64 characters or more is refused before it reaches the hash.
        if (!string.Equals(r.Header("upgrade"), "websocket", StringComparison.OrdinalIgnoreCase)
            || r.Header("sec-websocket-key") is not { Length: > 0 and < 64 } key)
        { await Reply(stream, 400, "text/plain", "Not a link."u8.ToArray()); return; }

        // The handshake answer is base64(SHA-1(key + the fixed WebSocket GUID)), as the WebSocket
        // standard requires. The browser checks it, so the GUID must stay exactly as written.
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
            key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
            + $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));

        using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
        { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(25) });
        var gate = new SemaphoreSlim(1, 1);
        // Registering the socket with its gate lets Tell share the same send lock as the answers.
        _links[socket] = (app.Id, gate);
        try
        {
            // The receive buffer is only a chunk size. A message can span many reads, and
            // MaxMessage sets its real limit.
            var buffer = new byte[MaxHeader];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                // This uses _stop.Token rather than the 15-second token, so an open link lives
                // until the server stops or the socket is aborted.
                var part = await socket.ReceiveAsync(buffer, _stop.Token);
                if (part.MessageType == WebSocketMessageType.Close) break;
                // A binary frame gets the same close as an oversize one. Size is checked against
                // the whole message collected so far, so many small fragments can't go past
                // MaxMessage.
                if (part.MessageType != WebSocketMessageType.Text || message.Length + part.Count > MaxMessage)
                { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, null, CancellationToken.None); return; }

                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                // GetBuffer reads the stream's backing array without copying, so the length must
                // come from message.Length, not the array. SetLength(0) then reuses the buffer for
                // the next message.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);

                // Policy once more before anything of this app's runs: a grant above the pairing is the whole
                // point, and a socket that was open when it left gets no second invoke.
                var still = _phones.Find(r.CookieValue(Cookie));
                // The cookie is checked again for every message, not just at upgrade. If the phone
                // is forgotten or loses the grant, the loop ends before the next invoke reaches
                // _ask.
                if (still is null || !_phones.MayUse(still, app.Id)) break;
                // Each complete message is answered on its own task, so a slow call doesn't block
                // the next receive. Answers may leave out of order; the id pairs them up, and the
                // gate keeps two sends from overlapping on the socket.
                _ = Task.Run(async () => await Answer(socket, gate, app.Id, text));
            }
        }
        finally { _links.TryRemove(socket, out _); }
    }

    /// <summary>Parses one invoke, same shape as .NET's IpcHub and electrobun's IpcHub —
    /// a frontend meets one contract whether it's on the PC or on a phone.</summary>
    private async Task Answer(WebSocket socket, SemaphoreSlim gate, string app, string text)
    {
        JsonElement? id = null;
        // A throw from the host's ask is a method error, same as electrobun's bridge.
        JsonObject reply = new() { ["jsonrpc"] = "2.0" };
        try
        {
            // This caps JSON nesting at 64 levels, which is MaxConnections' value.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = MaxConnections });
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String)
                return;
            if (doc.RootElement.TryGetProperty("id", out var pid)
                && pid.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                id = pid.Clone();
            JsonElement? param = doc.RootElement.TryGetProperty("params", out var p) ? p.Clone() : null;
            var result = await _ask(app, method.GetString()!, param);
            // A null result from _ask is sent as "result": null, which still counts as success.
            reply["result"] = result is { } outcome ? JsonNode.Parse(outcome.GetRawText()) : null;
        }
        // Only text that can't be read as an invoke is dropped; a JsonException from _ask is answered.
        catch (JsonException) when (id is null) { return; }
        catch (Exception e)
        {
            // Only a Plain exception's message reaches the phone. Every other failure gets the
            // same generic text.
            reply["error"] = new JsonObject
            { ["code"] = -32000, ["message"] = e is Plain ? e.Message : "That didn't work. Try again." };
        }
        // A request with no usable id gets no reply at all, not even an error. Its call still ran.
        if (id is null) return;           // a notice, or an id that can't be answered
        reply["id"] = JsonNode.Parse(id.Value.GetRawText());
        await Send(socket, gate, reply.ToJsonString());
    }

    private static async Task Send(WebSocket socket, SemaphoreSlim gate, string text)
    {
        await gate.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException) { }
        finally { gate.Release(); }
    }

    /// <summary>Notices out to every open link of the app named in the args, same as the other transports
    /// and as on the PC.</summary>
    public void Tell(string app, string method, JsonElement? param)
    {
        var frame = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method,
                                     ["params"] = param is { } p ? JsonNode.Parse(p.GetRawText()) : null }.ToJsonString();
        // Enumerating a ConcurrentDictionary tolerates links being added or removed meanwhile.
        // Sends run without being awaited, so one slow phone doesn't hold up the rest.
        foreach (var (socket, (who, gate)) in _links)
            if (who == app) _ = Send(socket, gate, frame);
    }

    /// <summary>Closes every phone link, for a policy change: the link revalidates the policy on each invoke
    /// (above), so closing is where "this phone no longer gets this app" becomes immediate.</summary>
    public void DropLinks()
    {
        // Abort makes the pending ReceiveAsync throw. The link's finally and the connection's
        // handler then clean up.
        foreach (var socket in _links.Keys) socket.Abort();
    }

    // ---------------------------------------------------------------- Files on disk

    /// <summary>Runs root + relative through one honest door and serves the answer — no traversal, always <see cref="File.Exists"/>,
    /// the type of what the disk says rather than what the request asked for. Framable only when it's a tude's own brain.</summary>
    private async Task File_(Stream stream, string root, string relative, bool framed)
    {
        var path = Inside(root, relative);
        // The type comes only from the resolved extension, so a file type not in Types gets a 404
        // even if it exists.
        if (path is null || !Types.TryGetValue(System.IO.Path.GetExtension(path), out var type) || !File.Exists(path))
        { await Reply(stream, 404, "text/plain", "Not found."u8.ToArray()); return; }

        var info = new FileInfo(path);
        // Files over 32 MiB get a 404 rather than being read whole into memory.
        if (info.Length > 32 * 1024 * 1024)
        { await Reply(stream, 404, "text/plain", "Not found."u8.ToArray()); return; }

        await Reply(stream, 200, type, await File.ReadAllBytesAsync(path), framed: framed);
    }

    /// <summary>Percent-encoding, the separator this OS happens to use, backslashes — none of it can carry ".." through.</summary>
    internal static string? Inside(string root, string relative)
    {
        string decoded;
        try { decoded = Uri.UnescapeDataString(relative); }
        catch (UriFormatException) { return null; }

        // These checks run after decoding, so "%2e%2e" or "%5c" are caught too. Trailing dots and
        // spaces are refused because Windows trims them, which would let two names reach the same
        // file.
        if (decoded.Length > 300 || decoded.Length == 0 || decoded.Contains('\\') || decoded.Contains(':') || decoded.Contains('\0')
            || decoded.StartsWith('/') || decoded.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ')))
            return null;

        // The root ends in a separator, so a sibling folder whose name begins with the root's name
        // (say "web2" next to "web") fails the prefix check.
        var rootFull = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, decoded.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        // The comparison ignores case to match case-insensitive file systems. Anything that
        // resolves outside the root gives null.
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? full : null;
    }


    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json", [".webmanifest"] = "application/manifest+json", [".svg"] = "image/svg+xml",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".webp"] = "image/webp", [".ico"] = "image/x-icon",
        [".woff2"] = "font/woff2",
    };

    /// <summary>The themes/ display names — same shape and same role as Server.FontName on the other transport.</summary>
    private static readonly Regex FontName = new("^[a-z0-9][a-z0-9-]{0,60}\\.woff2\\z", RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------- HTTP

    private Task Json(Stream s, int status, object body, string? cookie = null) =>
        Reply(s, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(body, Rpc.Json), cookie);

    /// <summary>
    /// One answer; everything the phone loads comes out the same way — one origin, TLS except on loopback,
    /// no sniffing. <paramref name="framed"/> is only for a shipped app's own brain: the example app frames
    /// a TECH page this same listener serves, which the other pages' <c>frame-ancestors 'none'</c> would refuse — one
    /// origin, so the line has to differ per file. That's the safe direction: an attacker isn't on this listener.
    /// </summary>
    private async Task Reply(Stream stream, int status, string type, byte[] body, string? cookie = null, bool framed = false)
    {
        // connect-src names the scheme and host for the socket exactly, so pages can open links
        // only back to this PC.
        var csp = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:;"
                + $" font-src 'self'; connect-src 'self' {(_certificate is null ? "ws://" : "wss://")}{_host}; frame-src 'self';"
                + $" frame-ancestors {(framed ? "'self'" : "'none'")}; base-uri 'none'; form-action 'none'";
        var head = new System.Text.StringBuilder(
            $"HTTP/1.1 {status} {status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 421 => "Misdirected Request", _ => "Error" }}\r\n"
            + $"Content-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-cache\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\n");
        head.Append($"Content-Security-Policy: {csp}\r\n");
        // HSTS is sent only over TLS. Browsers ignore it over plain http anyway.
        if (_certificate is not null) head.Append("Strict-Transport-Security: max-age=31536000\r\n");
        if (cookie is not null) head.Append("Set-Cookie: ").Append(cookie).Append("\r\n");
        head.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
        foreach (var socket in _links.Keys) socket.Abort();
    }

    /// <summary>Enough HTTP: this API speaks HTTP/1.1 with a Content-Length, one request per connection.</summary>
    internal sealed class Request
    {
        public string Method = "", Path = "";
        private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
        private byte[] _rest = [];

        public string? Header(string name) => _headers.GetValueOrDefault(name);

        public string? CookieValue(string name)
        {
            foreach (var part in (Header("cookie") ?? "").Split(';'))
            {
                var i = part.IndexOf('=');
                // The first cookie with this name wins, and a part with no name before '=' is
                // skipped.
                if (i > 0 && part[..i].Trim() == name) return part[(i + 1)..].Trim();
            }
            return null;
        }

        public static async Task<Request?> Read(Stream stream, CancellationToken hurry)
        {
            var buffer = new byte[MaxHeader];
            var have = 0;
            int end;
            // Searching only the bytes read so far means a terminator split across two reads is
            // still found.
            while ((end = buffer.AsSpan(0, have).IndexOf("\r\n\r\n"u8)) < 0)
            {
                // A full 16 KiB buffer with no blank line yet is refused rather than grown.
                if (have == buffer.Length) return null;     // no blank line in 16 KiB — a request this server doesn't serve
                var n = await stream.ReadAsync(buffer.AsMemory(have, buffer.Length - have), hurry);
                if (n == 0) return null;
                have += n;
            }
            // Bytes read past the blank line belong to the body. They are kept so Body doesn't
            // lose them.
            return Parse(Encoding.ASCII.GetString(buffer, 0, end), buffer.AsSpan(end + 4, have - end - 4).ToArray());
        }

        internal static Request? Parse(string head, byte[] rest)
        {
            var lines = head.Split("\r\n");
            var start = lines[0].Split(' ');
            if (start.Length != 3 || start[2] is not ("HTTP/1.1" or "HTTP/1.0")
                || start[0] is not ("GET" or "POST") || !start[1].StartsWith('/')) return null;
            var request = new Request { Method = start[0], _rest = rest };
            var q = start[1].IndexOf('?');
            request.Path = q < 0 ? start[1] : start[1][..q];
            // A doubled slash or any byte outside printable ASCII drops the whole request. This
            // also keeps spaces and control characters out of routing and paths.
            if (request.Path.Contains("//") || request.Path.Any(c => c < '!' || c > '~')) return null;
            foreach (var line in lines.Skip(1))
            {
                var i = line.IndexOf(':');
                // The header name must be printable ASCII without spaces. A line with no colon
                // ends the request.
                if (i <= 0 || line[..i].Any(c => c <= ' ' || c > '~')) return null;
                var key = line[..i];
                // Exactly one Host, and never with Transfer-Encoding — desync is how two parsers of this same byte stream
                // came to disagree about where a request ends, and one host decides which origin a socket is allowed to claim.
                if (request._headers.ContainsKey(key) && key.Equals("host", StringComparison.OrdinalIgnoreCase)) return null;
                // Later headers overwrite earlier ones with the same name. Only Host is refused
                // when repeated.
                request._headers[key] = line[(i + 1)..].Trim();
            }
            // HTTP/1.0 requests still need a Host here, because the origin check depends on it.
            if (!request._headers.ContainsKey("host") || request._headers.ContainsKey("transfer-encoding")) return null;
            return request;
        }

        public async Task<string> Body(Stream stream, int max, CancellationToken hurry)
        {
            // A missing, bad or too-large Content-Length gives an empty body. JSON parsing of that
            // then fails, and the caller treats it as no input.
            if (!int.TryParse(Header("content-length"), out var length) || length < 0 || length > max) return "";
            var body = new byte[length];
            var have = Math.Min(_rest.Length, length);
            _rest.AsSpan(0, have).CopyTo(body);
            while (have < length)
            {
                var n = await stream.ReadAsync(body.AsMemory(have, length - have), hurry);
                // If the connection ends before the declared length arrives, the body is empty
                // rather than partial.
                if (n == 0) return "";
                have += n;
            }
            return Encoding.UTF8.GetString(body);
        }
    }
}
