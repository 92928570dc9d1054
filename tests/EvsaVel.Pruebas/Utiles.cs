/*
 * Shared test helpers: a temporary folder that is deleted on dispose, a loopback HTTP server whose
 * answers come from a delegate and which records each request, and static helpers to find
 * repository files, poll a condition and hash text. Tests write their inputs with Escribir, point
 * the code under test at Base, and compare stored object names with Sha.
 */
using System.Net;
using System.Security.Cryptography;

namespace EvsaVel.Pruebas;

/// <summary>Carpeta temporal que se borra al terminar la prueba.</summary>
public sealed class CarpetaTemporal : IDisposable
{
    /// <summary>
    /// The folder is created once per instance, and the indexer only combines paths without
    /// creating anything.
    /// </summary>
    public string Ruta { get; } = Directory.CreateTempSubdirectory("evsavel-").FullName;

    public string this[string relativa] => Path.Combine(Ruta, relativa);

    public string Escribir(string relativa, string texto)
    {
        string ruta = this[relativa];
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllText(ruta, texto);
        return ruta;
    }

    public void Dispose()
    {
        // An IOException on delete is ignored so that leftover locked files do not fail the test.
        try { Directory.Delete(Ruta, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Servidor HTTP de bucle local que contesta con lo que decida la prueba.</summary>
public sealed class ServidorPrueba : IDisposable
{
    private readonly HttpListener _oyente = new();
    public List<HttpListenerRequest> Peticiones { get; } = new();
    public Uri Base { get; }

    public ServidorPrueba(Func<HttpListenerRequest, (int Estado, string Cuerpo)> responder)
    {
        int puerto = PuertoLibre();
        Base = new Uri($"http://127.0.0.1:{puerto}/");
        _oyente.Prefixes.Add(Base.ToString());
        _oyente.Start();
        _ = Task.Run(async () =>
        {
            while (_oyente.IsListening)
            {
                HttpListenerContext ctx;
                // After Close, GetContextAsync throws and the loop ends.
                try { ctx = await _oyente.GetContextAsync(); } catch { return; }
                lock (Peticiones) Peticiones.Add(ctx.Request);
                var (estado, cuerpo) = responder(ctx.Request);
                ctx.Response.StatusCode = estado;
                byte[] datos = System.Text.Encoding.UTF8.GetBytes(cuerpo);
                await ctx.Response.OutputStream.WriteAsync(datos);
                ctx.Response.Close();
            }
        });
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the operating system pick a free port, which is read and then released for
        // the caller to bind.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public void Dispose() => _oyente.Close();
}

public static class Ayuda
{
    /// <summary>Un fichero del repositorio, buscando hacia arriba desde la carpeta de la prueba.</summary>
    public static string DelRepositorio(string relativa)
    {
        // Walks from the test's output folder up through each parent until the relative path
        // exists as a file or a folder.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (Path.Exists(Path.Combine(d.FullName, relativa))) return Path.Combine(d.FullName, relativa);
        throw new FileNotFoundException(relativa);
    }

    /// <summary>Espera a que se cumpla la condición, diez segundos como mucho.</summary>
    public static async Task HastaQue(Func<bool> condicion, Func<string?>? comoEsta = null)
    {
        // Polls every 50 ms up to 200 times, and the last check asserts with comoEsta's text as
        // the failure message.
        for (int i = 0; i < 200 && !condicion(); i++) await Task.Delay(50);
        Assert.True(condicion(), comoEsta?.Invoke());
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, 64 characters long, matching object names
    /// in the store.
    /// </summary>
    public static string Sha(string texto) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(texto)));
}
