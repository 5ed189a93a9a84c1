using System.Text.Json.Serialization;

namespace Bridge.Mobile.Contracts;

public sealed class MobilePhoneId
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}
