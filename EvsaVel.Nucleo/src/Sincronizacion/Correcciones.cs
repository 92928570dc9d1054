using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Las «correcciones puntuales»: retoques pequeños que el launcher aplica encima
/// de un fichero ya existente sin tocarlo entero y sin despreciar el resto.
///
/// En los ficheros de texto la clave se localiza con
/// <c>^(\s*)&lt;clave&gt;(\s*)=</c> y la línea se reescribe conservando la
/// sangría y los espacios alrededor del <c>=</c>.
/// </summary>
public static class Correcciones
{
    /// <summary>Lectura relajada del JSON: admite comentarios y comas finales.</summary>
    private static readonly JsonDocumentOptions LecturaJson = new()
    { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>Escritura del JSON: indentado y sin escapar Unicode.</summary>
    private static readonly JsonSerializerOptions EscrituraJson =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Aplica las correcciones bajo <paramref name="carpetaJuego"/>. Devuelve
    /// cuántas veces ha reescrito ficheros de verdad —los que ya estaban bien no
    /// se reescriben—.
    ///
    /// Con el fichero ausente la corrección se omite.
    /// </summary>
    public static int Aplicar(string carpetaJuego, IEnumerable<Correccion> correcciones)
    {
        int tocados = 0;
        foreach (var c in correcciones)
        {
            // Manifest paths use '/', so it is swapped for the platform separator before
            // combining; a rooted or ".." path is caught by DentroDe below.
            string fichero = Path.Combine(carpetaJuego, c.Fichero.Replace('/', Path.DirectorySeparatorChar));
            // Anything that resolves outside the game folder, or a file that does not exist yet,
            // is skipped without error and not counted.
            if (!DentroDe(carpetaJuego, fichero) || !File.Exists(fichero)) continue;

            // JSON: se parsea con un lector indulgente y se retoca la estructura
            // entera.
            if (c.Json.Count > 0 && AplicarJson(fichero, c.Json)) tocados++;

            // Texto plano: <c>clave=valor</c>.
            if (c.Claves.Count == 0) continue;
            // The whole file is read as lines; WriteAllLines later rewrites it with the platform
            // line ending and a final newline.
            string[] lineas = File.ReadAllLines(fichero);
            bool cambio = false;
            for (int i = 0; i < lineas.Length; i++)
                foreach (var (clave, valor) in c.Claves)
                {
                    // La clave es el principio de la línea (admite sangría
                    // inicial); el resto de la línea se sustituye por el valor.
                    var coincidencia = new Regex(@"^(\s*)" + Regex.Escape(clave) + @"(\s*)=(\s*)\S.*$")
                        .Match(lineas[i]);
                    if (!coincidencia.Success) continue;
                    // Indentation and the spaces on both sides of '=' are kept; only the text
                    // after them becomes the new value, e.g. "  fov = 70" with value 90 gives "
                    // fov = 90".
                    string nueva = $"{coincidencia.Groups[1].Value}{clave}{coincidencia.Groups[2].Value}=" +
                                   $"{coincidencia.Groups[3].Value}{valor}";
                    // Lines that already hold the value do not set the flag, so a file that is
                    // already correct is never rewritten.
                    if (nueva == lineas[i]) continue;
                    lineas[i] = nueva;
                    cambio = true;
                }

            // A correction with both JSON and key edits can add two to the count, one per rewrite.
            if (!cambio) continue;
            string temporal = fichero + ".tmp"; // el atómico habitual: o queda entero o no queda
            File.WriteAllLines(temporal, lineas);
            File.Move(temporal, fichero, overwrite: true);
            tocados++;
        }
        return tocados;
    }

    /// <summary>Indica si <paramref name="ruta"/> queda bajo <paramref name="carpeta"/>.</summary>
    private static bool DentroDe(string carpeta, string ruta)
    {
        string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(carpeta) ? "." : carpeta);
        string relativa = Path.GetRelativePath(baseCompleta, Path.GetFullPath(ruta));
        // A relative path of exactly "..", one starting with "../", or a rooted one (another
        // drive) means the target is outside the folder.
        return relativa != ".." && !relativa.StartsWith(".." + Path.DirectorySeparatorChar)
            && !Path.IsPathRooted(relativa);
    }

    /// <summary>
    /// Aplica los retoques de un fichero JSON. <c>false</c> si no ha tocado
    /// nada de verdad —ya estaba como debía, no se reescribe— o si el fichero no
    /// es un JSON legible.
    /// </summary>
    internal static bool AplicarJson(string ruta, IEnumerable<RetoqueJson> retoques)
    {
        JsonNode? raiz;
        // Trailing commas and comments are accepted; a file that fails to parse is treated as
        // "nothing changed" and left as it is.
        try { raiz = JsonNode.Parse(File.ReadAllText(ruta), nodeOptions: null, LecturaJson); }
        catch (JsonException) { return false; }
        if (raiz is null) return false;

        bool cambio = false;
        foreach (var retoque in retoques)
        {
            // Path segments are split on '.', so a key that itself contains a dot cannot be
            // reached; empty segments from "a..b" are dropped.
            var segmentos = retoque.Ruta.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (segmentos.Length == 0) continue;

            JsonNode? actual = raiz;
            // Walking stops at the first segment that is missing or not an object, so arrays are
            // never indexed.
            for (int i = 0; i < segmentos.Length - 1 && actual is not null; i++)
                actual = (actual as JsonObject)?[segmentos[i]];

            // Solo lo que ya existe: no se inventa el árbol.
            if (actual is not JsonObject objeto || !objeto.ContainsKey(segmentos[^1])) continue;
            var destino = objeto[segmentos[^1]];

            if (retoque.Incluir.Count > 0)
            {
                // Inclusion only applies to an existing array; any other type at that path is
                // skipped.
                if (destino is not JsonArray lista) continue;
                foreach (string elemento in retoque.Incluir)
                    if (!lista.Any(x => x is JsonValue v && v.TryGetValue<string>(out var s) && s == elemento))
                    {
                        lista.Add(elemento); // al final
                        cambio = true;
                    }
            }
            // Al revés de «incluir»: se fija el valor directamente.
            else if (retoque.Valor is not null && !JsonNode.DeepEquals(destino, retoque.Valor))
            {
                // The value is cloned because a JsonNode can have only one parent; reusing it
                // across files or paths would throw.
                objeto[segmentos[^1]] = retoque.Valor.DeepClone();
                cambio = true;
            }
        }
        if (!cambio) return false;

        // Se reescribe el documento entero; los comentarios que trajera se
        // pierden y los caracteres Unicode se escriben tal cual.
        string temporal = ruta + ".tmp";
        // Writing through a temporary file and moving it over means a crash leaves either the old
        // or the new document, never half of one.
        File.WriteAllText(temporal, raiz.ToJsonString(EscrituraJson));
        File.Move(temporal, ruta, overwrite: true);
        return true;
    }
}
