using System.Text.Json.Serialization;

namespace Bridge.Mobile.Contracts;

// Let one phone use one app, or stop it.
public sealed class MobileAllow
{
    [JsonPropertyName("phone")] public string Phone { get; set; } = "";
    [JsonPropertyName("app")] public string App { get; set; } = "";
    [JsonPropertyName("on")] public bool On { get; set; }
}
