using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Modelo;

/// <summary>El manifiesto del pack: qué versión es, qué ficheros trae y cómo se tratan.</summary>
public sealed class Manifiesto
{
    [JsonPropertyName("version_pack")] public string VersionPack { get; set; } = "";
    [JsonPropertyName("servidor")] public string Servidor { get; set; } = "";
    [JsonPropertyName("minecraft")] public string Minecraft { get; set; } = "";
    [JsonPropertyName("loader")] public Loader Loader { get; set; } = new();
    [JsonPropertyName("ficheros")] public List<FicheroPack> Ficheros { get; set; } = new();
    /// <summary>Globs (**, *, ?) de rutas que el launcher no baja ni borra nunca.</summary>
    [JsonPropertyName("intocables")] public List<string> Intocables { get; set; } = new();
    [JsonPropertyName("carpetas_vacias")] public List<string> CarpetasVacias { get; set; } = new();
    /// <summary>Claves de options.txt que se fuerzan en cada sincronización.</summary>
    [JsonPropertyName("opciones")] public Dictionary<string, string>? Opciones { get; set; }
    /// <summary>Claves de options.txt que solo entran si el jugador no las tiene.</summary>
    [JsonPropertyName("opciones_iniciales")] public Dictionary<string, string>? OpcionesIniciales { get; set; }
    [JsonPropertyName("correcciones")] public List<Correccion> Correcciones { get; set; } = new();
    [JsonPropertyName("shaders")] public BloqueShaders? Shaders { get; set; }
    [JsonPropertyName("discord")] public BloqueDiscord? Discord { get; set; }
    [JsonPropertyName("cuentas")] public List<CuentaNoPremium>? Cuentas { get; set; }
}

public sealed class Loader
{
    [JsonPropertyName("tipo")] public string Tipo { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
}

public sealed class BloqueDiscord
{
    [JsonPropertyName("app_id")] public string? AppId { get; set; }
    [JsonPropertyName("icono")] public string? Icono { get; set; }
}
