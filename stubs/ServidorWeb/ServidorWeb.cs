// Sustituto de la parte web del servidor del juego y del servicio de cabezas. No es el servidor de
// Minecraft: sirve el pack de muestra de datos/pack (los manifiestos, con huella y tamaño calculados
// de sus ficheros, y los objetos por hash), /api/estado (su propio tiempo encendido, la CPU y la RAM de
// este equipo, y lo demás de datos/servidor.json), /api/top (datos/top.json), las versiones del
// launcher para Velopack (datos/releases) y las cabezas y pieles sacadas de datos/skin.png.
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using SkiaSharp;

namespace EvsaVel.Sustitutos;

public static class ServidorWeb
{
    public static WebApplication Crear(string url, string datos)
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add(url);
        var encendido = Stopwatch.StartNew();
        string pack = Path.Combine(datos, "pack"), ficheros = Path.Combine(pack, "ficheros");
        string releases = Directory.CreateDirectory(Path.Combine(datos, "releases")).FullName;
        JsonNode Leer(string fichero) => JsonNode.Parse(File.ReadAllText(Path.Combine(datos, fichero)))!;

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(releases), RequestPath = "/pack/releases", ServeUnknownFileTypes = true,
        });

        app.MapGet("/pack/manifest-{perfil}.json", (string perfil) =>
        {
            string plantilla = Path.Combine(pack, $"manifest-{perfil}.json");
            if (!File.Exists(plantilla)) return Results.NotFound();
            JsonNode manifiesto = JsonNode.Parse(File.ReadAllText(plantilla))!;
            foreach (JsonNode? f in manifiesto["ficheros"]!.AsArray())
            {
                string ruta = Path.Combine(ficheros, (string)f!["ruta"]!);
                string hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(ruta)));
                f["objeto"] = hash;
                f["sha256"] = hash;
                f["tamano"] = new FileInfo(ruta).Length;
            }
            return Results.Text(manifiesto.ToJsonString(), "application/json");
        });

        app.MapGet("/pack/{objeto}", (string objeto) =>
            Directory.EnumerateFiles(ficheros, "*", SearchOption.AllDirectories)
                .FirstOrDefault(r => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(r))) == objeto) is { } ruta
                ? Results.File(ruta, "application/octet-stream")
                : Results.NotFound());

        app.MapGet("/api/estado", async () =>
        {
            JsonNode s = Leer("servidor.json");
            var ping = Stopwatch.StartNew();
            using (var sonda = new TcpClient()) await sonda.ConnectAsync("127.0.0.1", new Uri(url).Port);
            var jugadores = s["jugadores"]!.AsArray();
            return Results.Text(new JsonObject
            {
                ["ok"] = true,
                ["en_linea"] = s["en_linea"]?.DeepClone(),
                ["ping_ms"] = Math.Round(ping.Elapsed.TotalMilliseconds, 1),
                ["uptime_seg"] = (long)encendido.Elapsed.TotalSeconds,
                ["cpu"] = Cpu(),
                ["ram_pct"] = Ram(),
                ["version"] = s["version"]?.DeepClone(),
                ["motd"] = s["motd"]?.DeepClone(),
                ["motd_mc"] = s["motd_mc"]?.DeepClone(),
                ["jugadores"] = new JsonObject { ["online"] = jugadores.Count, ["max"] = s["max"]?.DeepClone(), ["lista"] = jugadores.DeepClone() },
                ["mundo"] = s["mundo"]?.DeepClone(),
                ["solo_premium"] = s["solo_premium"]?.DeepClone(),
            }.ToJsonString(), "application/json");
        });

        app.MapGet("/api/top", () => Results.Text(Leer("top.json").ToJsonString(), "application/json"));

        app.MapGet("/skin/{nick}", (string nick) => Results.File(Path.Combine(datos, "skin.png"), "image/png"));
        app.MapGet("/avatar/{nick}/{lado:int}", (string nick, int lado) =>
            Png(Path.Combine(datos, "skin.png"), 8, 8, [(8, 8, 8, 8, 0, 0), (40, 8, 8, 8, 0, 0)], lado / 8));
        app.MapGet("/body/{nick}/{alto:int}", (string nick, int alto) =>
            Png(Path.Combine(datos, "skin.png"), 16, 32,
                [(8, 8, 8, 8, 4, 0), (20, 20, 8, 12, 4, 8), (44, 20, 4, 12, 0, 8), (36, 52, 4, 12, 12, 8),
                 (4, 20, 4, 12, 4, 20), (20, 52, 4, 12, 8, 20)], alto / 32));

        return app;
    }

    /// <summary>Compone trozos de la piel (x, y, ancho, alto en la piel → destino) y lo escala sin suavizar.</summary>
    private static IResult Png(string skin, int ancho, int alto, (int X, int Y, int W, int H, int DX, int DY)[] trozos, int escala)
    {
        using var piel = SKBitmap.Decode(skin);
        int ladoFinal = Math.Max(1, escala);
        using var lienzo = new SKBitmap(ancho * ladoFinal, alto * ladoFinal);
        using (var c = new SKCanvas(lienzo))
        {
            c.Clear(SKColors.Transparent);
            foreach (var t in trozos)
                c.DrawBitmap(piel, new SKRect(t.X, t.Y, t.X + t.W, t.Y + t.H),
                    new SKRect(t.DX * ladoFinal, t.DY * ladoFinal, (t.DX + t.W) * ladoFinal, (t.DY + t.H) * ladoFinal));
        }
        using var datos = lienzo.Encode(SKEncodedImageFormat.Png, 100);
        return Results.File(datos.ToArray(), "image/png");
    }

    /// <summary>Carga de la CPU de este equipo: la media del último minuto entre sus núcleos.</summary>
    private static double Cpu() => File.Exists("/proc/loadavg")
        ? Math.Round(double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture)
                     / Environment.ProcessorCount * 100, 1)
        : 0;

    /// <summary>RAM en uso de este equipo, en tanto por ciento.</summary>
    private static double Ram()
    {
        if (!File.Exists("/proc/meminfo")) return 0;
        var campos = File.ReadLines("/proc/meminfo").Select(l => l.Split(':'))
            .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0]));
        return Math.Round((1 - campos["MemAvailable"] / campos["MemTotal"]) * 100, 1);
    }
}
