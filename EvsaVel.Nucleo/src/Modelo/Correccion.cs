using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Modelo;

/// <summary>Retoques puntuales sobre un fichero que ya existe en la carpeta del juego.</summary>
public sealed class Correccion
{
    [JsonPropertyName("fichero")] public string Fichero { get; set; } = "";
    [JsonPropertyName("json")] public List<RetoqueJson> Json { get; set; } = new();
    /// <summary>Líneas <c>clave=valor</c> de un fichero de texto.</summary>
    [JsonPropertyName("claves")] public Dictionary<string, string> Claves { get; set; } = new();
}

/// <summary>Un retoque de JSON: la ruta con puntos y o bien lo que se incluye en su lista o bien su valor.</summary>
public sealed class RetoqueJson
{
    [JsonPropertyName("ruta")] public string Ruta { get; set; } = "";
    [JsonPropertyName("incluir")] public List<string> Incluir { get; set; } = new();
    [JsonPropertyName("valor")] public JsonNode? Valor { get; set; }
}
