using System.Text.Json.Serialization;

namespace Bridge.Mobile.Contracts;

// The link a phone opens to pair, and how many seconds its key lasts.
public sealed class MobilePairing
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("seconds")] public int Seconds { get; set; }
}
