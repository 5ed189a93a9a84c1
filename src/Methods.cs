using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;

namespace Bridge.Mobile;

/// <summary>The methods Bridge Mobile's own window calls.</summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    // "How is it?" — the address, the phones, and why it isn't running if it isn't.
    public const string MobileStatus = "mobile.status";

    // Try again now, rather than wait out the next minute.
    public const string MobileRetry = "mobile.retry";

    // Let one phone in, for a few minutes.
    public const string MobilePair = "mobile.pair";

    // Stop serving one of them.
    public const string MobileRemove = "mobile.remove";

    // Give one a new name.
    public const string MobileRename = "mobile.rename";

    // Let one of them use one app, or stop.
    public const string MobileAllow = "mobile.allow";

    // Something Bridge Mobile changed, for the window to ask about again.
    public const string MobileChanged = "mobile.changed";

    /// <summary>
    /// The private constructor means this class only holds constants.
    /// </summary>
    private Methods()
    {
    }
}
