/*
 * Checks that config corrections rewrite key lines in text files and paths in JSON files under the
 * game folder. Paths that leave the folder and files that don't exist are skipped, and the return
 * value counts only the files actually changed.
 */
using System.Text.Json.Nodes;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Sincronizacion;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class CorreccionesPruebas
{
    [Fact]
    public void RetocaTextoYJsonSinReescribirLoQueYaEstaBien()
    {
        using var t = new CarpetaTemporal();
        // fovextra shares the fov prefix and must stay as it is. The indent and the spaces around
        // = survive the rewrite of the fov line.
        string toml = t.Escribir("juego/config/a.toml", "[grafico]\n  fov = 70\nfovextra=1\n");
        // The JSON has a line comment and a trailing comma, so the reader has to tolerate both.
        string json = t.Escribir("juego/config/b.json", "{\"a\": {\"b\": 1, \"lista\": [\"x\"]}, // comentario\n}");
        t.Escribir("fuera.txt", "fov=1\n");
        var correcciones = new List<Correccion>
        {
            new() { Fichero = "config/a.toml", Claves = new() { ["fov"] = "90" } },
            new()
            {
                Fichero = "config/b.json",
                Json =
                {
                    new() { Ruta = "a.b", Valor = JsonValue.Create(2) },
                    new() { Ruta = "a.lista", Incluir = { "y", "x" } },
                    new() { Ruta = "a.nueva", Valor = JsonValue.Create(3) },
                },
            },
            new() { Fichero = "../fuera.txt", Claves = new() { ["fov"] = "2" } },
            new() { Fichero = "config/no-esta.toml", Claves = new() { ["fov"] = "2" } },
        };

        // Two files change, the toml and the json. The path escaping the folder and the missing
        // file add nothing.
        Assert.Equal(2, Correcciones.Aplicar(t["juego"], correcciones));
        Assert.Equal(new[] { "[grafico]", "  fov = 90", "fovextra=1" }, File.ReadAllLines(toml));
        var raiz = JsonNode.Parse(File.ReadAllText(json))!;
        Assert.Equal(2, (int)raiz["a"]!["b"]!);
        // Incluir adds only the missing items, so y is appended after the existing x.
        Assert.Equal("[\"x\",\"y\"]", raiz["a"]!["lista"]!.ToJsonString());
        // A path not already in the document is not created.
        Assert.Null(raiz["a"]!["nueva"]);
        Assert.Equal("fov=1", File.ReadAllText(t["fuera.txt"]).Trim());

        DateTime antes = File.GetLastWriteTimeUtc(toml);
        // A second run finds everything in place: it returns 0 and leaves the file's write time
        // untouched.
        Assert.Equal(0, Correcciones.Aplicar(t["juego"], correcciones));
        Assert.Equal(antes, File.GetLastWriteTimeUtc(toml));
    }
}
