using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Modelo;

/// <summary>Una cuenta sin original que el pack ofrece: el nick con el que se entra y la cabeza premium que se enseña.</summary>
public sealed class CuentaNoPremium
{
    [JsonPropertyName("premium")] public string Premium { get; set; } = "";
    [JsonPropertyName("nick")] public string Nick { get; set; } = "";
    [JsonPropertyName("color")] public string Color { get; set; } = "#FFFFFF";
}
