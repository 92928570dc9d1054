using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EvsaVel.Nucleo.Autenticacion;

namespace EvsaVel.Nucleo.Juego;

/// <summary>
/// Arranca Minecraft con NeoForge en la carpeta del juego con la sesión y la memoria elegidas.
/// El juego, NeoForge y su Java no se descargan aquí: la carpeta del juego los tiene ya instalados
/// (<c>versions/</c>, <c>libraries/</c>, <c>assets/</c>, <c>runtime/</c>); aquí se prepara la orden y se espera.
/// </summary>
public sealed class LanzadorMinecraft(string carpeta)
{
    /// <summary>Cada paso de la preparación: texto y fracción hecha, entre 0 y 1.</summary>
    public event Action<string, double>? Progreso;

    /// <summary>
    /// El Java del juego: el que deja su instalación en <c>runtime/</c>, o el que diga <c>EVSAVEL_JAVA</c>.
    /// </summary>
    private string Java => Environment.GetEnvironmentVariable("EVSAVEL_JAVA") is { Length: > 0 } java
        ? java
        : Path.Combine(carpeta, "runtime", "bin", OperatingSystem.IsWindows() ? "javaw.exe" : "java");

    public Task<ProcessStartInfo> PrepararAsync(string minecraft, string versionLoader, SesionMinecraft sesion, int memoriaMiB) =>
        Task.Run(() => Preparar(minecraft, versionLoader, sesion, memoriaMiB));

    private ProcessStartInfo Preparar(string minecraft, string versionLoader, SesionMinecraft sesion, int memoriaMiB)
    {
        string version = "neoforge-" + versionLoader;
        Progreso?.Invoke($"Preparando Minecraft {minecraft} con NeoForge {versionLoader}…", 0.2);

        // La orden la da la versión que instaló NeoForge; sin ella, la de Minecraft a secas.
        var juego = new ProcessStartInfo(Java) { WorkingDirectory = carpeta, UseShellExecute = false, RedirectStandardError = true };
        foreach (string argumento in File.Exists(FicheroVersion(version)) ? ArgumentosDeLaVersion(version, sesion, memoriaMiB) : new[]
                 {
                     $"-Xmx{memoriaMiB}M", "-Dminecraft.launcher.brand=EvsaVel", "net.minecraft.client.main.Main",
                     "--username", sesion.Nombre, "--uuid", sesion.Uuid, "--accessToken", sesion.TokenAcceso,
                     "--userType", sesion.EsNoPremium ? "legacy" : "msa",
                     "--version", version, "--gameDir", carpeta, "--assetsDir", Path.Combine(carpeta, "assets"),
                 })
            juego.ArgumentList.Add(argumento);

        Progreso?.Invoke("Minecraft listo para arrancar.", 1);
        return juego;
    }

    private string FicheroVersion(string id) => Path.Combine(carpeta, "versions", id, id + ".json");

    /// <summary>
    /// La orden como la arma el launcher del juego: la versión y las que hereda (<c>inheritsFrom</c>), con la clase
    /// de la hija, los argumentos del padre y luego los de la hija, y la ruta de clases con las bibliotecas que
    /// admite este sistema (las de la hija antes, sin repetir ninguna) y el jar del juego.
    /// </summary>
    private IEnumerable<string> ArgumentosDeLaVersion(string version, SesionMinecraft sesion, int memoriaMiB)
    {
        string raiz = version;
        var cadena = new List<JsonNode>();
        for (string? id = version; id is not null; id = (string?)cadena[^1]["inheritsFrom"])
        {
            raiz = id;
            cadena.Add(JsonNode.Parse(File.ReadAllText(FicheroVersion(id)))!);
        }
        JsonNode? DeLaHija(string clave) => cadena.Select(v => v[clave]).FirstOrDefault(n => n is not null);

        string jar = (string?)DeLaHija("jar") ?? raiz;
        var vistas = new HashSet<string>();
        var rutaClases = cadena.SelectMany(v => v["libraries"]?.AsArray() ?? [])
            .Where(b => Admitida(b!["rules"]) && vistas.Add(SinVersion((string)b!["name"]!)))
            .Select(b => (string?)b!["downloads"]?["artifact"]?["path"])
            .OfType<string>()
            .Select(ruta => Path.Combine(carpeta, "libraries", ruta))
            .Append(Path.Combine(carpeta, "versions", jar, jar + ".jar"));

        var valores = new Dictionary<string, string>
        {
            ["classpath"] = string.Join(Path.PathSeparator, rutaClases),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["library_directory"] = Path.Combine(carpeta, "libraries"),
            ["natives_directory"] = Path.Combine(carpeta, "versions", version, "natives"),
            ["version_name"] = version,
            ["launcher_name"] = "EvsaVel",
            ["launcher_version"] = typeof(LanzadorMinecraft).Assembly.GetName().Version!.ToString(3),
            ["auth_player_name"] = sesion.Nombre,
            ["auth_uuid"] = sesion.Uuid,
            ["auth_access_token"] = sesion.TokenAcceso,
            ["user_type"] = sesion.EsNoPremium ? "legacy" : "msa",
            ["version_type"] = (string?)DeLaHija("type") ?? "release",
            ["game_directory"] = carpeta,
            ["assets_root"] = Path.Combine(carpeta, "assets"),
            ["assets_index_name"] = (string?)DeLaHija("assetIndex")?["id"] ?? "",
            ["clientid"] = "",
            ["auth_xuid"] = "",
        };
        // Los argumentos con reglas son de funciones opcionales o de otros sistemas: se quedan fuera.
        IEnumerable<string> Argumentos(string tipo) => Enumerable.Reverse(cadena)
            .SelectMany(v => v["arguments"]?[tipo]?.AsArray() ?? [])
            .OfType<JsonValue>()
            .Select(a => Marcador.Replace((string)a!, m => valores.GetValueOrDefault(m.Groups[1].Value, m.Value)));

        return [$"-Xmx{memoriaMiB}M", .. Argumentos("jvm"), (string)DeLaHija("mainClass")!, .. Argumentos("game")];
    }

    private static readonly Regex Marcador = new(@"\$\{(\w+)\}");

    /// <summary>Sin reglas, sí; con ellas, manda la última que toca a este sistema, y ninguna es no.</summary>
    private static bool Admitida(JsonNode? reglas)
    {
        if (reglas is null) return true;
        string sistema = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        bool admitida = false;
        foreach (var regla in reglas.AsArray())
            if ((string?)regla!["os"]?["name"] is not { } so || so == sistema)
                admitida = (string?)regla["action"] == "allow";
        return admitida;
    }

    /// <summary>«grupo:artefacto[:clasificador]» de «grupo:artefacto:versión[:clasificador]».</summary>
    private static string SinVersion(string nombre) => string.Join(':', nombre.Split(':').Where((_, i) => i != 2));

    /// <summary>
    /// Arranca el juego, le pasa su proceso a <paramref name="alArrancar"/> y espera a que se cierre.
    /// Un juego que no arranca, o que se cierra con error, es una excepción con lo último que dijo.
    /// </summary>
    public static async Task EsperarAsync(ProcessStartInfo juego, Action<Process>? alArrancar)
    {
        var ultimas = new Queue<string>();
        using var proceso = new Process { StartInfo = juego };
        proceso.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (ultimas)
            {
                ultimas.Enqueue(e.Data);
                if (ultimas.Count > 8) ultimas.Dequeue();
            }
        };
        try
        {
            proceso.Start();
        }
        catch (Win32Exception error)
        {
            throw new InvalidOperationException(
                $"No se ha podido arrancar Minecraft ({juego.FileName}): {error.Message}", error);
        }
        if (juego.RedirectStandardError) proceso.BeginErrorReadLine();

        alArrancar?.Invoke(proceso);
        await proceso.WaitForExitAsync();

        if (proceso.ExitCode != 0)
            lock (ultimas)
                throw new InvalidOperationException(
                    $"Minecraft se ha cerrado con un error (código {proceso.ExitCode}).\n\n" + string.Join("\n", ultimas));
    }
}
