/*
 * Holds the shaders block of the pack manifest as System.Text.Json reads it: each property is
 * bound to the snake_case key named in its attribute. A key missing from the JSON leaves the
 * initializer in place, so strings stay empty, lists stay empty and the booleans stay false.
 */
using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Modelo;

/// <summary>El fichero de shaders del juego y lo que el panel puede elegir en él.</summary>
public sealed class BloqueShaders
{
    [JsonPropertyName("fichero")] public string Fichero { get; set; } = "";
    [JsonPropertyName("por_defecto")] public ShadersPorDefecto PorDefecto { get; set; } = new();
    [JsonPropertyName("claves_controladas")] public List<string> ClavesControladas { get; set; } = new();
    [JsonPropertyName("releer_al_cerrar")] public bool ReleerAlCerrar { get; set; }
    [JsonPropertyName("packs")] public List<PackShaders> Packs { get; set; } = new();
}

/// <summary>
/// Filled from the por_defecto key; a block without that key still gets a fresh instance from the
/// initializer.
/// </summary>
public sealed class ShadersPorDefecto
{
    [JsonPropertyName("activados")] public bool Activados { get; set; }
    [JsonPropertyName("pack")] public string Pack { get; set; } = "";
}

public sealed class PackShaders
{
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
    [JsonPropertyName("fichero")] public string Fichero { get; set; } = "";
}
