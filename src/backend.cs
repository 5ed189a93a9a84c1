using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Mobile.Contracts;

namespace Bridge.Mobile;

/// <summary>
/// The back end for Bridge Mobile's window. It keeps one server on the PC's Tailscale address and
/// relays calls between the phones and the apps.
/// </summary>
internal sealed class BackEnd : IBackEnd
{
    public event Action<string, object?>? Notify;

    private readonly Phones _phones = new(PackageStore.For("bridge-mobile"));
    /// <summary>
    /// These are the calls to apps that are still waiting for a "mobile.answer", keyed by the seq
    /// number sent with "mobile.call".
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement?>> _waiting = new();
    /// <summary>
    /// This lock guards _server, _self, _problem and _disposed. The timer thread and window calls
    /// both change them.
    /// </summary>
    private readonly object _lock = new();
    private readonly System.Threading.Timer _timer;

    private IReadOnlyList<Server.App> _apps = Array.Empty<Server.App>();
    private bool _appsKnown;
    private Server? _server;
    private Tailnet.Self? _self;
    private string? _problem = "Starting…";
    private long _seq;
    private bool _disposed;

    public BackEnd()
    {
        _phones.Paired += Changed;
        // Watch Tailscale for sign-in, sign-out, and address changes — and stop serving if it disappears.
        _timer = new System.Threading.Timer(_ =>
        {
            try { Refresh(); }
            catch (Exception e) { Log.Warn("mobile: " + e.Message); }
        }, null, 1500, 60_000);
    }

    // ── Serving ──────────────────────────────────────────────────────────────

    private void Refresh()
    {
        // Until the front end has reported the apps, each pass asks for them again.
        if (!_appsKnown) Notify?.Invoke("mobile.ready", null);
        lock (_lock)
        {
            if (_disposed) return;
            // A null result means Tailscale is signed out or not running. The server stops, and
            // the reason is kept for the window to show.
            var self = Tailnet.Read(out var problem);
            if (self is null) { Stop(problem); return; }

            // Keep the server and phones we have while Tailscale still says the same, until the
            // certificate served comes within the time in which Tailnet renews it.
            var serving = _server is not null && _self == self;
            if (serving && _server!.Certificate!.NotAfter > DateTime.Now.Add(Tailnet.Renewal)) return;

            // A failed certificate leaves no server, because the phones reach it only over HTTPS.
            var certificate = Tailnet.Certificate(self, out var error);
            if (certificate is null) { Stop(error); return; }
            // A renewal that gave back the certificate already served keeps the server as it is.
            if (serving && certificate.Thumbprint == _server!.Certificate!.Thumbprint)
            {
                certificate.Dispose();
                return;
            }

            // The old server is stopped before the new one binds, so the port is free to reuse.
            Stop(null);
            _self = self;
            Start(self.Address, $"{self.Dns}:{Server.Port}", self.Name, certificate);
        }
        // This is raised outside the lock, because Status takes the same lock again.
        Changed();
    }

    private void Start(System.Net.IPAddress address, string host, string pc, X509Certificate2 certificate)
    {
        try
        {
            // The app list is passed as a delegate, so a later "mobile.packages" reaches the
            // running server without a restart.
            _server = new Server(
                address, host, pc, certificate,
                Path.Combine(AppContext.BaseDirectory, "phone"),
                _phones,
                () => _apps,
                Ask);
            _problem = null;
            Log.Info("mobile: serving on this PC's Tailscale address");
        }
        catch (SocketException e)
        {
            Log.Warn("mobile: " + e.Message);
            // When the port can't be bound, _self is cleared so the next Refresh tries again
            // rather than taking the state as unchanged.
            _server = null;
            _self = null;
            _problem = $"Bridge Mobile couldn't open its port ({Server.Port}). Another program may be using it.";
        }
    }

    /// <summary>
    /// A null problem keeps the message already held, so Dispose and a restart don't wipe it.
    /// </summary>
    private void Stop(string? problem)
    {
        _server?.Dispose();
        _server = null;
        _self = null;
        if (problem is not null) _problem = problem;
    }

    // ── Calls into the apps ──────────────────────────────────────────────────

    // Ask an app something — the front end answers.
    private async Task<JsonElement?> Ask(string app, string method, JsonElement? param)
    {
        // Each call gets its own seq, even when calls run at once, so answers can't be crossed.
        var seq = Interlocked.Increment(ref _seq);
        // Continuations run asynchronously so the window's "mobile.answer" call doesn't run the
        // phone's request inline.
        var waiting = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is always removed in finally, so a late answer after the timeout finds nothing
        // and is dropped.
        _waiting[seq] = waiting;
        try
        {
            Notify?.Invoke("mobile.call", new { seq, app, method, param });
            // Must be less than the caller's deadline, or the caller reports "took too long" while
            // the app keeps working in the background.
            if (await Task.WhenAny(waiting.Task, Task.Delay(30_000)) != waiting.Task)
                throw new Plain("Your PC didn't answer. Try again.");
            return await waiting.Task;
        }
        finally { _waiting.TryRemove(seq, out _); }
    }

    // ── Commands from the window ─────────────────────────────────────────────

    private static T Read<T>(JsonElement? param)
        where T : class
    {
        // Anything that isn't a JSON object, or that deserializes to null, gets the same plain
        // message.
        var value = param is { ValueKind: JsonValueKind.Object }
            ? param.Value.Deserialize<T>(Rpc.Json)
            : null;
        return value ?? throw new Plain("That couldn't be read. Try again.");
    }

    private MobileStatus Status()
    {
        lock (_lock)
            return new MobileStatus
            {
                Running = _server is not null,
                Address = _server?.Origin,
                Pc = _self?.Name,
                Problem = _server is null ? _problem : null,
                Phones = _phones.List().Select(p => new MobilePhone
                {
                    Id = p.Id,
                    Name = p.Name,
                    Added = p.Added,
                    Off = p.Off.ToList(),
                }).ToList(),
                Apps = _apps.Select(a => new MobileApp { Id = a.Id, Name = a.Name, Icon = a.Icon }).ToList(),
            };
    }

    private void Changed() => Notify?.Invoke(Methods.MobileChanged, Status());

    public Task<object?> Call(string method, JsonElement? param)
    {
        switch (method)
        {
            // A reply from an app, to a question Bridge Mobile asked it.
            case "mobile.answer":
            {
                // Answers with an unknown or expired seq are ignored without any error.
                if (param is { ValueKind: JsonValueKind.Object } answer
                    && answer.TryGetProperty("seq", out var seq) && seq.TryGetInt64(out var id)
                    && _waiting.TryGetValue(id, out var waiting))
                {
                    // A string "error" fails the call. Anything else counts as success, and a
                    // missing or null "result" becomes null.
                    if (answer.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                        waiting.TrySetException(new Plain(error.GetString() ?? "That didn't work. Try again."));
                    else
                        waiting.TrySetResult(
                            answer.TryGetProperty("result", out var result) && result.ValueKind != JsonValueKind.Null
                                ? result.Clone()
                                : null);
                }
                return Task.FromResult<object?>(null);
            }

            // An event from an app, to tell the phones.
            case "mobile.notify":
            {
                // An event is dropped when the package or method isn't a string, or when no server
                // is running.
                if (param is { ValueKind: JsonValueKind.Object } note
                    && note.TryGetProperty("package", out var package) && note.TryGetProperty("method", out var name)
                    && package.ValueKind == JsonValueKind.String && name.ValueKind == JsonValueKind.String
                    && _server is { } server)
                {
                    server.Tell(package.GetString()!, name.GetString()!,
                        note.TryGetProperty("params", out var body) && body.ValueKind != JsonValueKind.Null ? body.Clone() : null);
                }
                return Task.FromResult<object?>(null);
            }

            // The apps, as the front end reports them.
            case "mobile.packages":
                // A malformed report gives an empty list but still counts as known, so
                // "mobile.ready" stops being sent.
                _apps = Apps(param);
                _appsKnown = true;
                Changed();
                return Task.FromResult<object?>(null);

            // The window, asking "how is it?" — answer now, and ask for the apps if they aren't known yet.
            case Methods.MobileStatus:
                if (!_appsKnown) Notify?.Invoke("mobile.ready", null);
                return Task.FromResult<object?>(Status());

            case Methods.MobileRetry:
                Refresh();
                return Task.FromResult<object?>(Status());

            // The window's half of a pairing. The reply carries a key that the phone must
            // repeat; it dies when the phone uses it, or when the time runs out.
            case Methods.MobilePair:
            {
                string origin;
                // Pairing needs a running server, because the link holds its origin.
                lock (_lock) origin = _server?.Origin
                    ?? throw new Plain(_problem ?? "Bridge Mobile isn't running yet. Try again in a moment.");
                // A new key replaces any pending one, so only the latest link works.
                var (key, seconds) = _phones.NewKey();
                return Task.FromResult<object?>(new MobilePairing { Url = origin + "/#pair=" + key, Seconds = seconds });
            }

            case Methods.MobileRename:
            {
                var change = Read<MobileRename>(param);
                var ok = _phones.Rename(change.Id, change.Name);
                Changed();
                return Task.FromResult<object?>(new Ack { Ok = ok });
            }

            case Methods.MobileRemove:
            {
                var ok = _phones.Remove(Read<MobilePhoneId>(param).Id);
                // Every phone's links are dropped, since a removed phone may still hold one open.
                _server?.DropLinks();
                Changed();
                return Task.FromResult<object?>(new Ack { Ok = ok });
            }

            case Methods.MobileAllow:
            {
                var change = Read<MobileAllow>(param);
                var ok = _phones.Allow(change.Phone, change.App, change.On);
                // A phone looks at its apps when it connects, so its links are dropped in case it
                // is talking to an app it is about to be stopped from using.
                if (!change.On) _server?.DropLinks();
                Changed();
                return Task.FromResult<object?>(new Ack { Ok = ok });
            }

            default:
                throw new Plain("That isn't something Bridge Mobile does.");
        }
    }

    // What the apps are, as the front end reports them. Each entry is checked before use, so
    // none can point out of the folder it lives in.
    private static IReadOnlyList<Server.App> Apps(JsonElement? param)
    {
        var result = new List<Server.App>();
        if (param is not { ValueKind: JsonValueKind.Object } body
            || !body.TryGetProperty("apps", out var apps) || apps.ValueKind != JsonValueKind.Array)
            return result;

        // At most 64 apps are read, and the rest are ignored.
        foreach (var json in apps.EnumerateArray().Take(64))
        {
            string? Text(string name) =>
                json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            var id = Text("id");
            var folder = Text("folder");
            var entry = Text("entry");
            if (id is null || folder is null || entry is null) continue;
            // The id must be lowercase and 2–64 characters long, starting with a letter. For
            // example, "notes-2" passes and "Notes" doesn't.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z][a-z0-9-]{1,63}\\z")) continue;
            if (!Path.IsPathFullyQualified(folder)) continue;

            // Inside returns null for an entry that escapes the folder, and that app is skipped.
            var file = Server.Inside(folder, entry);
            if (file is null || !File.Exists(file)) continue;

            result.Add(new Server.App(
                id,
                Text("name") ?? id,
                folder,
                entry,
                json.TryGetProperty("offline", out var offline) && offline.ValueKind == JsonValueKind.True,
                Text("icon")));
        }
        return result;
    }

    public void Dispose()
    {
        _timer.Dispose();
        // A Refresh that the timer had already begun waits for this lock, then finds _disposed
        // and starts no server after this stop.
        lock (_lock)
        {
            _disposed = true;
            Stop(null);
        }
    }
}
