using System.Diagnostics;
using EvsaVel.Nucleo.Autenticacion;
using EvsaVel.Nucleo.Juego;
using EvsaVel.Nucleo.Presencia;
using EvsaVel.Sustitutos;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class JuegoPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();
    /// <summary>
    /// A premium session, so the userType argument comes out as msa.
    /// </summary>
    private static readonly SesionMinecraft Sesion = new("Ana", "0123abcd", "testigo-mc", EsNoPremium: false);

    /// <summary>
    /// Prepares a run with the given Java and waits for it to end. Both failure cases go through
    /// this method.
    /// </summary>
    private async Task Jugar(string java)
    {
        Environment.SetEnvironmentVariable("EVSAVEL_JAVA", java);
        var lanzador = new LanzadorMinecraft(_t.Ruta);
        var juego = await lanzador.PrepararAsync("1.21.1", "21.1.77", Sesion, 4096);
        await LanzadorMinecraft.EsperarAsync(juego, null);
    }

    [Fact]
    public async Task LanzaElJuegoConLaSesionYLaMemoria()
    {
        Environment.SetEnvironmentVariable("EVSAVEL_JAVA", Ayuda.DelRepositorio("stubs/Juego/java"));
        var lanzador = new LanzadorMinecraft(_t.Ruta);
        var pasos = new List<double>();
        // Records each progress fraction; the last one must be exactly 1.
        lanzador.Progreso += (_, fraccion) => pasos.Add(fraccion);
        Process? arrancado = null;

        var juego = await lanzador.PrepararAsync("1.21.1", "21.1.77", Sesion, 4096);
        // The callback receives the process once it has started.
        await LanzadorMinecraft.EsperarAsync(juego, p => arrancado = p);

        Assert.NotNull(arrancado);
        Assert.Equal(1, pasos[^1]);
        string[] argumentos = File.ReadAllLines(_t["argumentos-juego.txt"]);
        Assert.Contains("-Xmx4096M", argumentos);
        // Each flag's value is the argument right after it.
        Assert.Equal(new[] { "Ana", "0123abcd", "testigo-mc", "msa", "neoforge-21.1.77" },
            new[] { "--username", "--uuid", "--accessToken", "--userType", "--version" }
                .Select(a => argumentos[Array.IndexOf(argumentos, a) + 1]));
    }

    [Fact]
    public async Task ArmaLaOrdenConLaVersionDeNeoForgeYLaQueHereda()
    {
        // The NeoForge version names its parent, its own main class, a newer version of a:comun,
        // and extra game arguments.
        _t.Escribir("versions/neoforge-21.1.77/neoforge-21.1.77.json", """
            {"inheritsFrom": "1.21.1", "mainClass": "cpw.mods.bootstraplauncher.BootstrapLauncher",
             "libraries": [{"name": "a:comun:2", "downloads": {"artifact": {"path": "a/comun-2.jar"}}}],
             "arguments": {"game": ["--launchTarget", "forgeclient"]}}
            """);
        // The parent has the asset index, an old a:comun, a library allowed only on linux, and a
        // library allowed everywhere except linux. Its game arguments include one that applies
        // only to demo users.
        _t.Escribir("versions/1.21.1/1.21.1.json", """
            {"mainClass": "net.minecraft.client.main.Main", "assetIndex": {"id": "17"},
             "libraries": [
               {"name": "a:comun:1", "downloads": {"artifact": {"path": "a/comun-1.jar"}}},
               {"name": "b:linux:1", "downloads": {"artifact": {"path": "b/linux.jar"}},
                "rules": [{"action": "allow", "os": {"name": "linux"}}]},
               {"name": "c:otros:1", "downloads": {"artifact": {"path": "c/otros.jar"}},
                "rules": [{"action": "allow"}, {"action": "disallow", "os": {"name": "linux"}}]}],
             "arguments": {"jvm": ["-cp", "${classpath}"],
                           "game": ["--username", "${auth_player_name}", "--assetIndex", "${assets_index_name}",
                                    {"rules": [{"action": "allow", "features": {"is_demo_user": true}}], "value": "--demo"}]}}
            """);

        // Only the start info is built and inspected here; nothing is run.
        var juego = await new LanzadorMinecraft(_t.Ruta).PrepararAsync("1.21.1", "21.1.77", Sesion, 4096);

        var argumentos = juego.ArgumentList;
        // -Xmx comes first, then the parent's jvm arguments with ${classpath} filled in.
        Assert.Equal(new[] { "-Xmx4096M", "-cp" }, argumentos.Take(2));
        // a:comun:2 from the child takes the place of a:comun:1 from the parent, the linux-only
        // library stays, and the one disallowed on linux is dropped. The base game jar comes last.
        // The expected list holds when the tests run on Linux.
        Assert.Equal(new[] { "libraries/a/comun-2.jar", "libraries/b/linux.jar", "versions/1.21.1/1.21.1.jar" }.Select(r => _t[r]),
            argumentos[2].Split(Path.PathSeparator));
        // The main class is the child's. The parent's game arguments come first with their
        // placeholders filled (asset index id 17), then the child's. --demo is left out because
        // its feature rule doesn't match.
        Assert.Equal(new[] { "cpw.mods.bootstraplauncher.BootstrapLauncher", "--username", "Ana", "--assetIndex", "17",
            "--launchTarget", "forgeclient" }, argumentos.Skip(3));
    }

    [Fact]
    public async Task UnJuegoQueNoArrancaOFallaEsUnError()
    {
        // A Java path that doesn't exist fails to start. /bin/false starts but exits with code 1,
        // and that code appears in the error message.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Jugar(_t["no-hay-java"]));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Jugar("/bin/false"));
        Assert.Contains("código 1", error.Message);
    }

    [Fact]
    public void ExigeVentanaSinTocarElResto()
    {
        // Only the fullscreen line changes; every other line keeps its value and position.
        _t.Escribir("options.txt", "fov:90\nfullscreen:true\nlang:es_es\n");
        VentanaSinBordes.ExigirVentana(_t.Ruta);
        Assert.Equal(new[] { "fov:90", "fullscreen:false", "lang:es_es" }, File.ReadAllLines(_t["options.txt"]));
    }

    [Fact]
    public async Task DiscordRecibeLaActividad()
    {
        // The fake Discord client listens on discord-ipc-0 inside XDG_RUNTIME_DIR, which is where
        // the presence looks for it.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _t.Ruta);
        using var discord = new ClienteDiscord(_t["discord-ipc-0"]);
        await using var presencia = new PresenciaDiscord("123456789");
        // Waits until the presence has connected before sending an activity.
        await Ayuda.HastaQue(() => presencia.Encendida);

        await presencia.PonerAsync("Jugando en EvsaVel", "Como Ana", "logo", "cabeza-ana", "Ana", reiniciar: true);
        // The activity arrives asynchronously, so the test polls for it and then checks the last
        // one received.
        await Ayuda.HastaQue(() => discord.Actividades.Count > 0);
        var actividad = discord.Actividades[^1]!;
        Assert.Equal("Jugando en EvsaVel", (string?)actividad["details"]);
        Assert.Equal("Como Ana", (string?)actividad["state"]);
        Assert.Equal("Ana", (string?)actividad["assets"]!["small_text"]);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVSAVEL_JAVA", null);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", null);
        _t.Dispose();
    }
}
