using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Modelo;

/// <summary>Un fichero del pack: dónde va, qué objeto del almacén es y su huella.</summary>
public sealed class FicheroPack
{
    [JsonPropertyName("ruta")] public string Ruta { get; set; } = "";
    [JsonPropertyName("objeto")] public string Objeto { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("tamano")] public long Tamano { get; set; }
    [JsonPropertyName("politica")] public string? PoliticaTexto { get; set; }

    /// <summary>La política leída del texto; sin ella, o con una que no se conoce, el fichero es gestionado.</summary>
    [JsonIgnore]
    public Politica PoliticaTipada =>
        Enum.TryParse(PoliticaTexto, ignoreCase: true, out Politica p) ? p : Politica.Gestionado;
}

/// <summary>Cómo trata el sincronizador un fichero del pack.</summary>
public enum Politica
{
    /// <summary>Nuestro: se baja si falta o no cuadra, y se barre cuando el pack deja de traerlo.</summary>
    Gestionado,
    /// <summary>Se planta si falta; a partir de ahí manda el jugador.</summary>
    Semilla,
    /// <summary>Se planta si falta; sus claves se fusionan aparte.</summary>
    Fusionado,
}
