/*
 * Drives Sincronizador through an OrigenLocal built from files in a temporary folder. Objects are
 * stored under their SHA-256, and a user manifest lists them alongside extra JSON such as
 * intocables, carpetas_vacias and option settings. Each test syncs into the juego folder,
 * sometimes repeatedly with changed files or manifests. It then checks the returned count, the
 * files on disk, options.txt and .evsavel/instalado.json.
 */
using EvsaVel.Nucleo.Sincronizacion;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class SincronizadorPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();
    private string Juego => _t["juego"];

    /// <summary>Guarda el contenido en el almacén por su hash y devuelve su entrada del manifiesto.</summary>
    private string Fichero(string ruta, string contenido, string? politica = null, string? hash = null)
    {
        // The object is named by the hash of its content, and passing hash lets the manifest
        // declare a sha256 that differs from the stored object.
        string sha = Ayuda.Sha(contenido);
        _t.Escribir("almacen/" + sha, contenido);
        string pol = politica is null ? "" : $", \"politica\": \"{politica}\"";
        return $"{{\"ruta\": \"{ruta}\", \"objeto\": \"{sha}\", \"sha256\": \"{hash ?? sha}\", \"tamano\": {contenido.Length}{pol}}}";
    }

    private async Task<int> Sincronizar(string resto, params string[] ficheros)
    {
        // resto is spliced right after the ficheros array, so it must be empty or start with a
        // comma.
        _t.Escribir("manifiestos/manifest-usuario.json",
            $"{{\"version_pack\": \"1.0\", \"ficheros\": [{string.Join(",", ficheros)}]{resto}}}");
        var origen = new OrigenLocal(_t["manifiestos"], _t["almacen"]);
        var manifiesto = await origen.ManifiestoAsync("usuario");
        return await new Sincronizador(origen, Juego).SincronizarAsync(manifiesto);
    }

    private string Leer(string relativa) => File.ReadAllText(Path.Combine(Juego, relativa));

    [Fact]
    public async Task InstalaApuntaYLaSegundaVezNoBajaNada()
    {
        _t.Escribir("juego/options.txt", "fov:70\nlang:en_us\nguiScale:2\n");
        string[] ficheros =
        {
            Fichero("mods/a.jar", "mod a"),
            Fichero("config/semilla.toml", "semilla", "semilla"),
            Fichero("config/jugador/mapa.txt", "mapa"),
        };
        const string resto = ", \"intocables\": [\"config/jugador/**\"], \"carpetas_vacias\": [\"screenshots\"]," +
                             " \"opciones\": {\"fov\": \"90\"}, \"opciones_iniciales\": {\"lang\": \"es_es\", \"gamma\": \"1\"}";

        // Two of the three files are written, because mapa.txt matches the intocables pattern and
        // is not installed.
        Assert.Equal(2, await Sincronizar(resto, ficheros));
        Assert.Equal("mod a", Leer("mods/a.jar"));
        Assert.Equal("semilla", Leer("config/semilla.toml"));
        Assert.False(File.Exists(Path.Combine(Juego, "config/jugador/mapa.txt")));
        Assert.True(Directory.Exists(Path.Combine(Juego, "screenshots")));
        // fov is forced to 90, and lang keeps the player's en_us because initial options only fill
        // missing keys. gamma is appended at the end.
        Assert.Equal(new[] { "fov:90", "lang:en_us", "guiScale:2", "gamma:1" },
            File.ReadAllLines(Path.Combine(Juego, "options.txt")));
        Assert.Contains("mods/a.jar", Leer(".evsavel/instalado.json"));
        // The seed file is not recorded as installed.
        Assert.DoesNotContain("semilla", Leer(".evsavel/instalado.json"));

        Assert.Equal(0, await Sincronizar(resto, ficheros));
    }

    [Fact]
    public async Task LoGestionadoCambiadoSeVuelveABajarYLaSemillaEsDelJugador()
    {
        string[] ficheros = { Fichero("mods/a.jar", "mod a"), Fichero("config/s.toml", "semilla", "Semilla") };
        await Sincronizar("", ficheros);
        File.WriteAllText(Path.Combine(Juego, "mods/a.jar"), "roto");
        File.WriteAllText(Path.Combine(Juego, "config/s.toml"), "a mi gusto");

        // Only the damaged managed mod is rewritten, while the seed, here with its policy spelled
        // Semilla, keeps the player's edit.
        Assert.Equal(1, await Sincronizar("", ficheros));
        Assert.Equal("mod a", Leer("mods/a.jar"));
        Assert.Equal("a mi gusto", Leer("config/s.toml"));

        Assert.Equal(1, await Sincronizar("", Fichero("mods/a.jar", "mod b"), ficheros[1]));
        Assert.Equal("mod b", Leer("mods/a.jar"));
    }

    [Fact]
    public async Task BarreLoQueYaNoVieneSalvoSiSeVaMasDeLaMitad()
    {
        string a = Fichero("mods/a.jar", "a"), b = Fichero("mods/b.jar", "b"), c = Fichero("mods/c.jar", "c");
        _t.Escribir("juego/mods/mio.jar", "del jugador");
        await Sincronizar("", a, b, c);

        // Dropping b and c would remove two of the three installed files, which is more than half,
        // so the sync fails and nothing is removed.
        await Assert.ThrowsAsync<InvalidDataException>(() => Sincronizar("", a));
        Assert.All(new[] { "a", "b", "c" }, n => Assert.True(File.Exists(Path.Combine(Juego, $"mods/{n}.jar"))));

        await Sincronizar("", a, b);
        // Dropping only c removes one of three, which is allowed, and mio.jar stays because the
        // sync never installed it.
        Assert.False(File.Exists(Path.Combine(Juego, "mods/c.jar")));
        Assert.True(File.Exists(Path.Combine(Juego, "mods/mio.jar")));
    }

    [Fact]
    public async Task UnHashQueNoCuadraNoDejaFichero()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Sincronizar("", Fichero("mods/a.jar", "a", hash: new string('0', 64))));
        // The declared hash differs from the content's, so no file is kept. EnumerateFiles throws
        // on a missing folder, so mods is expected to exist.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(Juego, "mods")));
    }

    [Fact]
    public async Task UnaRutaFueraDeLaCarpetaDelJuegoNoSeInstala()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Sincronizar("", Fichero("../fuera.txt", "x")));
        // ../fuera.txt would resolve to the temporary folder's root, beside juego.
        Assert.False(File.Exists(_t["fuera.txt"]));
    }

    public void Dispose() => _t.Dispose();
}
