using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using EvsaVel.Nucleo.Autenticacion;

namespace EvsaVel.Nucleo.Juego;

/// <summary>
/// Arranca Minecraft con NeoForge en la carpeta del juego con la sesión y la memoria elegidas.
/// El juego y su Java los instalan sus propias herramientas; aquí se prepara la orden y se espera.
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

        // La clase de arranque la da la versión que instaló NeoForge; sin ella, la de Minecraft.
        string ficheroVersion = Path.Combine(carpeta, "versions", version, version + ".json");
        string clase = File.Exists(ficheroVersion)
            ? (string?)JsonNode.Parse(File.ReadAllText(ficheroVersion))?["mainClass"] ?? "net.minecraft.client.main.Main"
            : "net.minecraft.client.main.Main";

        var juego = new ProcessStartInfo(Java) { WorkingDirectory = carpeta, UseShellExecute = false, RedirectStandardError = true };
        foreach (string argumento in new[]
                 {
                     $"-Xmx{memoriaMiB}M", "-Dminecraft.launcher.brand=EvsaVel", clase,
                     "--username", sesion.Nombre, "--uuid", sesion.Uuid, "--accessToken", sesion.TokenAcceso,
                     "--userType", sesion.EsNoPremium ? "legacy" : "msa",
                     "--version", version, "--gameDir", carpeta, "--assetsDir", Path.Combine(carpeta, "assets"),
                 })
            juego.ArgumentList.Add(argumento);

        Progreso?.Invoke("Minecraft listo para arrancar.", 1);
        return juego;
    }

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
