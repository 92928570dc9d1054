using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Ajustes;

/// <summary>
/// Lo que el jugador ha elegido en este PC. Se guarda como JSON en <see cref="CarpetaDatos"/>;
/// sin fichero, o con uno que no se puede leer, valen los valores por defecto.
/// </summary>
public sealed class AjustesLocales
{
    /// <summary>Carpeta de datos del launcher, dentro de los datos locales del usuario.</summary>
    public static string CarpetaDatos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "EvsaVel", "launcher");

    private static string Ruta => Path.Combine(CarpetaDatos, "ajustes.json");

    [JsonPropertyName("nick_no_premium")] public string? NickNoPremium { get; set; }
    [JsonPropertyName("carpeta_juego")] public string? CarpetaJuego { get; set; }
    [JsonPropertyName("version_instalada")] public string? VersionInstalada { get; set; }
    [JsonPropertyName("memoria_mib")] public int MemoriaMiB { get; set; } = 6144;
    /// <summary>"usuario" o "admin": qué manifiesto se pide.</summary>
    [JsonPropertyName("perfil")] public string Perfil { get; set; } = "usuario";
    [JsonPropertyName("cerrar_al_jugar")] public bool CerrarAlJugar { get; set; }
    [JsonPropertyName("ventana_sin_bordes")] public bool VentanaSinBordes { get; set; }
    /// <summary>Null mientras el jugador no haya elegido: manda el pack.</summary>
    [JsonPropertyName("shaders_activados")] public bool? ShadersActivados { get; set; }
    [JsonPropertyName("shader_pack")] public string? ShaderPack { get; set; }

    public static AjustesLocales Cargar()
    {
        try
        {
            if (File.Exists(Ruta))
                return JsonSerializer.Deserialize<AjustesLocales>(File.ReadAllText(Ruta)) ?? new AjustesLocales();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new AjustesLocales();
    }

    public void Guardar()
    {
        Directory.CreateDirectory(CarpetaDatos);
        string temporal = Ruta + ".tmp";
        File.WriteAllText(temporal, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporal, Ruta, overwrite: true);
    }
}
