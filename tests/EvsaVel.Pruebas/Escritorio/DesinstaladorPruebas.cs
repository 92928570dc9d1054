/*
 * Tests the uninstaller against a temporary game folder: it lists the game and data folders with
 * their sizes, copies the player's saves out under the home folder, deletes the data and reports
 * what was missing. The constructor points HOME and XDG_DATA_HOME into the temporary folder, so
 * every path derived from them lands inside it. Dispose restores HOME, clears XDG_DATA_HOME and
 * then deletes the folder.
 */
using EvsaVel.Escritorio;
using EvsaVel.Nucleo.Ajustes;

namespace EvsaVel.Pruebas.Escritorio;

public sealed class DesinstaladorPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    public DesinstaladorPruebas()
    {
        Environment.SetEnvironmentVariable("HOME", _t["casa"]);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _t["casa/datos"]);
    }

    [Fact]
    public void InventariaRescataYBorra()
    {
        _t.Escribir("juego/mods/a.jar", new string('x', 2048));
        _t.Escribir("juego/saves/Mundo/level.dat", "mundo");
        _t.Escribir("juego/screenshots/1.png", "foto");

        var piezas = Desinstalador.Inventario(_t["juego"]);
        Assert.Equal(2, piezas.Count);
        Assert.True(piezas[0].Existe);
        // 2048 + 5 + 4 is the byte count of the three files written above (the 2048-character jar,
        // "mundo" and "foto"), so the first entry adds up every file under the game folder, mods
        // included.
        Assert.Equal(2048 + 5 + 4, piezas[0].Bytes);
        // The second entry is the launcher's data folder, which nothing has created under the
        // redirected XDG_DATA_HOME.
        Assert.False(piezas[1].Existe);
        Assert.Equal(AjustesLocales.CarpetaDatos, piezas[1].Ruta);

        string rescate = Desinstalador.RescatarLoDelJugador(_t["juego"])!;
        Assert.StartsWith(_t["casa"], rescate);
        Assert.Equal("mundo", File.ReadAllText(Path.Combine(rescate, "saves/Mundo/level.dat")));
        // Saves come back in the rescue but mods are left out.
        Assert.False(Directory.Exists(Path.Combine(rescate, "mods")));

        var lineas = Desinstalador.BorrarLosDatos(_t["juego"]);
        Assert.False(Directory.Exists(_t["juego"]));
        // lineas[1] reports the data folder that never existed. Once the game folder is deleted,
        // there is nothing left to rescue and no program uninstaller is launched here.
        Assert.Contains("no estaba", lineas[1]);
        Assert.Null(Desinstalador.RescatarLoDelJugador(_t["juego"]));
        Assert.False(Desinstalador.LanzarDesinstaladorDelPrograma());
    }

    [Fact]
    public void ElTamanoSeLeeEnEspanol()
    {
        // 3L << 29 is 1,610,612,736 bytes, exactly 1.5 GiB, written with a decimal comma; 340L <<
        // 20 is exactly 340 MiB; 12 bytes stays in bytes.
        Assert.Equal("1,5 GB", Desinstalador.Tamano(3L << 29));
        Assert.Equal("340 MB", Desinstalador.Tamano(340L << 20));
        Assert.Equal("12 B", Desinstalador.Tamano(12));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        _t.Dispose();
    }
}
