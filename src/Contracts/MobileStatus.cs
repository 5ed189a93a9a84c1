using System.Text.Json.Serialization;

namespace Bridge.Mobile.Contracts;

// What the phone is and what it has on the PC, which is also the shape the phone reads.
public sealed class MobileStatus
{
    /// <summary>
    /// The JSON names are what the phone reads, so renaming a property must keep its attribute.
    /// </summary>
    [JsonPropertyName("running")] public bool Running { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
    [JsonPropertyName("pc")] public string? Pc { get; set; }
    [JsonPropertyName("problem")] public string? Problem { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so an empty list still serialises as an array.
    /// </summary>
    [JsonPropertyName("phones")] public List<MobilePhone> Phones { get; set; } = new();
    [JsonPropertyName("apps")] public List<MobileApp> Apps { get; set; } = new();
}
