using System.Text.Json;

namespace Bridge.Kit.Ipc;

/// <summary>
/// A back end as the window's host runs it: the window's calls come in through Call, and what the
/// back end has to tell the window goes out through Notify.
/// </summary>
public interface IBackEnd : IDisposable
{
    event Action<string, object?>? Notify;

    Task<object?> Call(string method, JsonElement? param);
}

// The base of each back end's list of method names.
public class Methods
{
    protected Methods()
    {
    }
}

public static class Rpc
{
    /// <summary>
    /// Everything is written and read with these: camelCase names, and names read without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

// A failure whose message is shown to the user as it stands.
public sealed class Plain(string message) : Exception(message);

// The reply to a change that either took or didn't.
public sealed class Ack
{
    public bool Ok { get; set; }
}
