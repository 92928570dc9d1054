using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Shaders;

/// <summary>
/// Traduce el interruptor del panel al fichero de ajustes de shaders, y de vuelta.
/// </summary>
public sealed class InterruptorShaders
{
    private readonly string _carpetaJuego;
    private readonly BloqueShaders _bloque;
    private const string FicheroAnterior = "config/oculus.properties";

    public InterruptorShaders(string carpetaJuego, BloqueShaders bloque)
    {
        _carpetaJuego = carpetaJuego;
        _bloque = bloque;
    }

    private string RutaFichero
    {
        get
        {
            string ruta = Path.Combine(_carpetaJuego,
                _bloque.Fichero.Replace('/', Path.DirectorySeparatorChar));
            string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(_carpetaJuego) ? "." : _carpetaJuego);
            if (!Path.EndsInDirectorySeparator(baseCompleta))
                baseCompleta += Path.DirectorySeparatorChar;
            var comparacion = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // The same inside-the-folder check as in the synchroniser: a block path that escapes
            // the game folder is refused.
            if (!Path.GetFullPath(ruta).StartsWith(baseCompleta, comparacion))
                throw new InvalidDataException(
                    $"La ruta {_bloque.Fichero} de los shaders queda fuera de la carpeta del juego.");
            return ruta;
        }
    }

    /// <summary>
    /// Pasa el fichero de la ruta anterior a la actual si esta aun no existe, y aparta el
    /// viejo con el sufijo .migrado para no volver a leerlo.
    /// </summary>
    public void Migrar()
    {
        string anterior = Path.Combine(_carpetaJuego,
            FicheroAnterior.Replace('/', Path.DirectorySeparatorChar));
        string actual = RutaFichero;
        // If the old and new paths are the same file, moving it aside would lose the settings.
        if (!File.Exists(anterior) || string.Equals(anterior, actual, StringComparison.OrdinalIgnoreCase))
            return;

        // An existing file at the new path wins. The old one is only moved aside.
        if (!File.Exists(actual))
            File.Copy(anterior, actual);

        string apartado = anterior + ".migrado";
        int n = 2;
        // Names are tried as .migrado, .migrado2, .migrado3… until one is free, so earlier
        // moved-aside copies are never overwritten.
        while (File.Exists(apartado))
        {
            apartado = $"{anterior}.migrado{n}";
            n++;
        }
        File.Move(anterior, apartado, overwrite: false);
    }

    /// <summary>Lo que el panel enseña y lo que se escribe: elección del jugador o base del pack.</summary>
    public (bool Activados, string Pack) Resolver(AjustesLocales ajustes) => (
        ajustes.ShadersActivados ?? _bloque.PorDefecto.Activados,
        ajustes.ShaderPack ?? _bloque.PorDefecto.Pack);

    /// <summary>
    /// Escribe el fichero de shaders.
    /// </summary>
    /// <remarks>
    /// Solo reescribe las claves que controla, en su sitio, y deja el resto del fichero
    /// intacto. Las que no tengan fila se añaden al final.
    /// </remarks>
    public void Aplicar(AjustesLocales ajustes)
    {
        string ruta = RutaFichero;
        // Nothing is created when the file is missing. The code only edits a file that already
        // exists.
        if (!File.Exists(ruta)) return;

        // Lo que el panel manda. Si no mandó nada, manda el pack.
        (bool activados, string pack) = Resolver(ajustes);

        var forzadas = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["enableShaders"] = activados ? "true" : "false",
        };
        // When shaders are off, shaderPack is not forced, so the player's last pack line stays as
        // it is.
        if (activados) forzadas["shaderPack"] = pack;

        var claves = _bloque.ClavesControladas.ToHashSet(StringComparer.Ordinal);
        var lineas = File.ReadAllLines(ruta).ToList();
        var vistas = new HashSet<string>(StringComparer.Ordinal);

        for (int i = 0; i < lineas.Count; i++)
        {
            var linea = lineas[i];
            // Comment lines and lines without '=' are passed through unchanged.
            if (linea.StartsWith('#') || !linea.Contains('='))
                continue;

            var clave = linea[..linea.IndexOf('=')].Trim();
            // A key is rewritten only if it is both controlled by the block and forced now.
            if (!claves.Contains(clave) || !forzadas.TryGetValue(clave, out var v)) continue;

            lineas[i] = clave + "=" + v;
            vistas.Add(clave);
        }

        // Sin fila en el fichero: se apuntan sin tocar nada de lo que ya hubiera.
        foreach (var (clave, valor) in forzadas)
            if (claves.Contains(clave) && !vistas.Contains(clave))
                lineas.Add(clave + "=" + valor);

        EscribirAtomico(ruta, lineas);
    }

    /// <summary>
    /// Recoge lo que el juego guardó en el fichero, por si el jugador lo cambió dentro.
    /// </summary>
    /// <remarks>
    /// Solo lee las dos claves que controla y solo coloca lo que cambió. Devuelve si algo
    /// cambió.
    /// </remarks>
    public bool Releer(AjustesLocales ajustes)
    {
        string ruta = RutaFichero;
        if (!_bloque.ReleerAlCerrar || !File.Exists(ruta)) return false;

        bool? activados = null;
        string? pack = null;
        foreach (var linea in File.ReadLines(ruta))
        {
            if (linea.StartsWith('#') || !linea.Contains('=')) continue;

            var i = linea.IndexOf('=');
            var clave = linea[..i].Trim();
            var valor = linea[(i + 1)..].Trim();

            if (clave == "enableShaders")
                activados = valor.Equals("true", StringComparison.OrdinalIgnoreCase);
            else if (clave == "shaderPack")
                pack = valor;
        }

        bool cambio = false;
        // A key missing from the file leaves the player's saved choice untouched, rather than
        // clearing it.
        if (activados.HasValue && activados != ajustes.ShadersActivados)
        {
            ajustes.ShadersActivados = activados;
            cambio = true;
        }

        // An empty pack value is ignored, so a blank line cannot wipe the chosen pack.
        if (!string.IsNullOrWhiteSpace(pack) && pack != ajustes.ShaderPack)
        {
            ajustes.ShaderPack = pack;
            cambio = true;
        }

        return cambio;
    }

    private static void EscribirAtomico(string ruta, IEnumerable<string> lineas)
    {
        string temporal = ruta + ".tmp";
        File.WriteAllLines(temporal, lineas);
        File.Move(temporal, ruta, overwrite: true);
    }
}
