using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Mobile;

// The phones that may reach the PC. Each one's token is kept only as a hash — the token itself is
// shown once, when the phone is paired, and after that only remembered on the phone.
internal sealed class Phones(PackageStore store)
{
    /// <summary>
    /// Pairing is refused once 16 phones are kept.
    /// </summary>
    private const int MaxPhones = 16;
    private const int MaxName = 40;
    private static readonly TimeSpan KeyLife = TimeSpan.FromMinutes(5);

    public sealed class Phone
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Hash { get; set; } = "";
        public string Added { get; set; } = "";

        // Apps this phone may not use, by id. Anything not listed is allowed.
        public List<string> Off { get; set; } = new();
    }

    private sealed class Kept
    {
        public List<Phone> Phones { get; set; } = new();
    }

    private readonly PackageStore _store = store;
    private List<Phone> _phones = Load(store);
    private string? _key;
    private DateTime _keyUntil;
    private int _keyTries;
    private readonly object _lock = new();

    private static List<Phone> Load(PackageStore store)
    {
        // A corrupt stored document starts an empty list rather than failing startup.
        try { return store.Doc("phones")?.Deserialize<Kept>(Rpc.Json)?.Phones ?? new(); }
        catch (JsonException) { return new(); }
    }

    private void Save() => _store.SetDoc("phones", JsonSerializer.SerializeToElement(new Kept { Phones = _phones }, Rpc.Json));

    // URL-safe, and nothing to keep: the hash is all the PC holds.
    private static string Random(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string HashOf(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// The comparison takes the same time wherever the strings differ, so timing doesn't reveal how
    /// much of a key matched.
    /// </summary>
    private static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static string Clean(string name)
    {
        var trimmed = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Control characters are removed, then the name is cut to 40 characters. An empty name
        // becomes "Phone".
        return trimmed.Length > MaxName ? trimmed[..MaxName] : trimmed.Length == 0 ? "Phone" : trimmed;
    }

    public List<Phone> List()
    {
        // A copy is returned so callers can enumerate it without holding the lock.
        lock (_lock) return _phones.ToList();
    }

    // One pairing at a time, and only for a moment. The key works once, and is dropped after
    // five wrong tries.
    public (string Key, int Seconds) NewKey()
    {
        lock (_lock)
        {
            _key = Random(24);
            _keyUntil = DateTime.UtcNow + KeyLife;
            _keyTries = 0;
            return (_key, (int)KeyLife.TotalSeconds);
        }
    }

    // A phone announcing itself. Returns its token, shown to it once and never again.
    public (Phone Phone, string Token)? Pair(string? key, string? name)
    {
        var paired = PairLocked(key, name);
        // Paired is raised outside the lock, because its handler reads List through Status.
        if (paired is not null) Paired?.Invoke();
        return paired;
    }

    public event Action? Paired;

    private (Phone Phone, string Token)? PairLocked(string? key, string? name)
    {
        lock (_lock)
        {
            // An expired key is cleared here, at first use after it runs out.
            if (_key is null || DateTime.UtcNow > _keyUntil) { _key = null; return null; }

            if (key is null || !Same(key, _key))
            {
                // The fifth wrong try clears the key, so a new pairing is needed.
                if (++_keyTries >= 5) _key = null;
                return null;
            }

            // The key is spent even if the phone limit then refuses the pairing.
            _key = null; // one phone per pairing
            if (_phones.Count >= MaxPhones) return null;

            var token = Random(32);
            var phone = new Phone
            {
                Id = Random(9).ToLowerInvariant().Replace("-", "a").Replace("_", "b"),
                Name = Clean(name!),
                Hash = HashOf(token),
                Added = DateTime.UtcNow.ToString("o"),
            };
            _phones.Add(phone);
            Save();
            Log.Info("phones: one was paired");
            return (phone, token);
        }
    }

    // Who is calling, from the Authorization header. Null if nobody.
    public Phone? Find(string? token)
    {
        // Overlong tokens are refused before hashing, and real tokens are 43 characters.
        if (string.IsNullOrEmpty(token) || token.Length > 128) return null;
        var hash = HashOf(token);
        // The list is searched by hash, so only the hash of a token is ever compared with what is
        // stored.
        lock (_lock) return _phones.FirstOrDefault(p => Same(p.Hash, hash));
    }

    // Whether this phone may use this app. Unlisted means allowed, so nothing changes until someone
    // first says no; what they said is taken with them if the phone is removed.
    public bool MayUse(Phone phone, string app)
    {
        // A phone removed since the caller found it is refused, even when the app is allowed.
        lock (_lock) return _phones.Any(p => p.Id == phone.Id && !p.Off.Contains(app));
    }

    public bool Rename(string id, string name)
    {
        lock (_lock)
        {
            var phone = _phones.FirstOrDefault(p => p.Id == id);
            if (phone is null) return false;
            phone.Name = Clean(name);
            Save();
            return true;
        }
    }

    public bool Remove(string id)
    {
        lock (_lock)
        {
            if (_phones.RemoveAll(p => p.Id == id) == 0) return false;
            Save();
            return true;
        }
    }

    // Let a phone use an app again, or stop it. Empty or overlong app ids are refused.
    public bool Allow(string id, string app, bool on)
    {
        lock (_lock)
        {
            var phone = _phones.FirstOrDefault(p => p.Id == id);
            if (phone is null || app.Length > 64 || app.Length == 0) return false;

            // The app is removed first and then added back if needed, so it is never listed twice.
            phone.Off.Remove(app);
            if (!on) phone.Off.Add(app);
            Save();
            return true;
        }
    }
}
