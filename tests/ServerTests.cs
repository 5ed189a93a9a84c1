using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Mobile.Tests;

// One server on loopback for the class; the phones' side is reached with plain HTTP on port 47444.
public sealed class LoopbackServer : IDisposable
{
    public const string Host = "127.0.0.1:47444", Origin = "http://" + Host;
    internal readonly Phones Phones = new(Setup.Store());
    internal readonly Server Server;
    public readonly string Notes = Setup.Folder(("web/index.html", "<p>notes</p>"), ("web/secret.txt", "no"), ("outside.html", "no"));

    public LoopbackServer()
    {
        var apps = new[]
        {
            new Server.App("notes", "Notes", Notes, "web/index.html", false, "n.png"),
            new Server.App("chat", "Chat", Notes, "web/index.html", true, "c.png"),
        };
        Server = new Server(IPAddress.Loopback, Host, "desk", null, Path.Combine(AppContext.BaseDirectory, "phone"),
            Phones, () => apps, (app, method, param) => method == "echo"
                ? Task.FromResult<JsonElement?>(JsonSerializer.SerializeToElement(new { app, param }))
                : throw new Plain("No such thing."));
    }

    public void Dispose() => Server.Dispose();
}

[Collection("serial")]
public sealed class ServerTests(LoopbackServer loopback) : IClassFixture<LoopbackServer>
{
    private static async Task<(int Status, string Head, string Body)> Send(string request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 47444);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request));
        var text = await new StreamReader(stream).ReadToEndAsync();
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return (int.Parse(text[9..12]), text[..end], text[(end + 4)..]);
    }

    private static Task<(int Status, string Head, string Body)> Get(string path, string? cookie = null, string host = LoopbackServer.Host) =>
        Send($"GET {path} HTTP/1.1\r\nHost: {host}\r\n" + (cookie is null ? "" : $"Cookie: bridge_phone={cookie}\r\n") + "\r\n");

    private static Task<(int Status, string Head, string Body)> Post(string body, string origin = LoopbackServer.Origin, string type = "application/json") =>
        Send($"POST /pair HTTP/1.1\r\nHost: {LoopbackServer.Host}\r\nOrigin: {origin}\r\n"
             + $"Content-Type: {type}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}");

    private async Task<(string Cookie, Phones.Phone Phone)> Pair()
    {
        var key = JsonSerializer.Serialize(new { key = loopback.Phones.NewKey().Key, name = "Pixel" });
        var (status, head, _) = await Post(key);
        Assert.Equal(200, status);
        var cookie = head.Split("\r\n").Single(h => h.StartsWith("Set-Cookie: bridge_phone="))["Set-Cookie: bridge_phone=".Length..].Split(';')[0];
        return (cookie, loopback.Phones.Find(cookie)!);
    }

    [Fact]
    public async Task HostIsCheckedAndThePhonePageServed()
    {
        Assert.Equal(421, (await Get("/", host: "evil.example:47444")).Status);
        var (status, head, body) = await Get("/");
        Assert.Equal(200, status);
        Assert.Contains("Content-Type: text/html", head);
        Assert.Contains("<script src=\"phone.js\"></script>", body);
        Assert.Equal(200, (await Get("/phone.js")).Status);
    }

    [Fact]
    public async Task PairingNeedsOriginAndJsonAndGivesTheCookieOnce()
    {
        var key = JsonSerializer.Serialize(new { key = loopback.Phones.NewKey().Key, name = "Pixel" });
        Assert.Equal(403, (await Post(key, origin: "http://evil.example")).Status);
        Assert.Equal(403, (await Post(key, type: "text/plain")).Status);
        var (status, head, body) = await Post(key);
        Assert.Equal(200, status);
        Assert.Contains("HttpOnly; SameSite=Strict", head);
        Assert.Contains("\"ok\":true", body);
        (status, _, body) = await Post(key);
        Assert.Equal(403, status);
        Assert.Contains("That pairing code is used up or too old.", body);
    }

    [Fact]
    public async Task MeListsOnlyTheAppsThisPhoneMayUse()
    {
        Assert.Equal(401, (await Get("/me")).Status);
        var (cookie, phone) = await Pair();
        loopback.Phones.Allow(phone.Id, "chat", false);
        var (status, _, body) = await Get("/me", cookie);
        Assert.Equal(200, status);
        var me = JsonDocument.Parse(body).RootElement;
        Assert.Equal("desk", me.GetProperty("pc").GetString());
        var app = Assert.Single(me.GetProperty("apps").EnumerateArray());
        Assert.Equal("notes", app.GetProperty("id").GetString());
        Assert.Equal("web/index.html", app.GetProperty("entry").GetString());
    }

    [Fact]
    public async Task AppFilesGoOnlyToAPhoneThatMayUseTheApp()
    {
        var (cookie, phone) = await Pair();
        loopback.Phones.Allow(phone.Id, "chat", false);
        var (status, head, body) = await Get("/app/notes/index.html", cookie);
        Assert.Equal((200, "<p>notes</p>"), (status, body));
        Assert.Contains("frame-ancestors 'self'", head);
        Assert.Equal(403, (await Get("/app/notes/index.html")).Status);
        Assert.Equal(403, (await Get("/app/chat/index.html", cookie)).Status);
        Assert.Equal(403, (await Get("/app/notes", cookie)).Status);
        Assert.Equal(404, (await Get("/app/notes/secret.txt", cookie)).Status);
        // Files are served from the entry's folder, and no escape reaches a file beside or above it.
        foreach (var escape in new[] { "%2e%2e/outside.html", "a/%2e%2e/index.html" })
            Assert.Equal(404, (await Get("/app/notes/" + escape, cookie)).Status);
    }

    [Fact]
    public async Task LinkRelaysCallsAndEvents()
    {
        var (cookie, _) = await Pair();
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", LoopbackServer.Origin);
        socket.Options.SetRequestHeader("Cookie", "bridge_phone=" + cookie);
        await socket.ConnectAsync(new Uri("ws://" + LoopbackServer.Host + "/link/notes"), CancellationToken.None);

        async Task<JsonElement> Receive()
        {
            var buffer = new byte[4096];
            var part = await socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
            return JsonDocument.Parse(buffer.AsMemory(0, part.Count)).RootElement;
        }
        Task Say(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        await Say("""{"jsonrpc":"2.0","id":1,"method":"echo","params":{"x":2}}""");
        var reply = await Receive();
        Assert.Equal(1, reply.GetProperty("id").GetInt32());
        Assert.Equal("notes", reply.GetProperty("result").GetProperty("app").GetString());
        Assert.Equal(2, reply.GetProperty("result").GetProperty("param").GetProperty("x").GetInt32());

        await Say("""{"jsonrpc":"2.0","id":"b","method":"other"}""");
        Assert.Equal("No such thing.", (await Receive()).GetProperty("error").GetProperty("message").GetString());

        loopback.Server.Tell("chat", "elsewhere", null);
        loopback.Server.Tell("notes", "saved", JsonSerializer.SerializeToElement(new { n = 3 }));
        var notice = await Receive();
        Assert.Equal("saved", notice.GetProperty("method").GetString());
        Assert.Equal(3, notice.GetProperty("params").GetProperty("n").GetInt32());
        Assert.False(notice.TryGetProperty("id", out _));

        using var stranger = new ClientWebSocket();
        stranger.Options.SetRequestHeader("Origin", LoopbackServer.Origin);
        await Assert.ThrowsAsync<WebSocketException>(() =>
            stranger.ConnectAsync(new Uri("ws://" + LoopbackServer.Host + "/link/notes"), CancellationToken.None));
    }

    [Fact]
    public async Task ThemeAndFontsGoToAPairedPhone()
    {
        var (cookie, phone) = await Pair();
        loopback.Phones.Allow(phone.Id, "chat", false);
        var shipped = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "themes", "theme.json"))).RootElement;
        var (status, _, body) = await Get("/theme/bridge-mobile", cookie);
        Assert.Equal(200, status);
        var message = JsonDocument.Parse(body).RootElement;
        Assert.Equal("theme", message.GetProperty("method").GetString());
        Assert.Equal(shipped.GetProperty("accent").GetString(), message.GetProperty("params").GetProperty("accent").GetString());

        var themes = Directory.CreateDirectory(Path.Combine(Paths.Root, "themes", "fonts")).Parent!.FullName;
        File.WriteAllText(Path.Combine(themes, "notes.json"), """{"accent":"#ff0000"}""");
        body = (await Get("/theme/notes", cookie)).Body;
        Assert.Equal("#ff0000", JsonDocument.Parse(body).RootElement.GetProperty("params").GetProperty("accent").GetString());
        Assert.Equal(403, (await Get("/theme/bridge-mobile")).Status);
        Assert.Equal(403, (await Get("/theme/chat", cookie)).Status);

        File.WriteAllText(Path.Combine(themes, "fonts", "body.woff2"), "font");
        (status, var head, body) = await Get("/__theme/fonts/body.woff2", cookie);
        Assert.Equal((200, "font"), (status, body));
        Assert.Contains("Content-Type: font/woff2", head);
        Assert.Equal(404, (await Get("/__theme/fonts/body.woff2")).Status);
        Assert.Equal(404, (await Get("/__theme/fonts/other.woff2", cookie)).Status);
    }

    [Fact]
    public void RequestParseRefusesASecondHostAndTransferEncoding()
    {
        Assert.NotNull(Server.Request.Parse("GET / HTTP/1.1\r\nHost: a", []));
        Assert.Null(Server.Request.Parse("GET / HTTP/1.1\r\nHost: a\r\nHost: b", []));
        Assert.Null(Server.Request.Parse("POST /pair HTTP/1.1\r\nHost: a\r\nTransfer-Encoding: chunked", []));
        Assert.Null(Server.Request.Parse("GET / HTTP/1.1\r\nAccept: */*", []));
    }
}
