/*
 * Tests the shader switch on a properties file. It covers migrating an older file into the
 * configured one, writing only the controlled keys, reading back what the game changed, and
 * refusing a file outside the folder.
 */
using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Shaders;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class InterruptorShadersPruebas
{
    /// <summary>
    /// Shared block: shaders off with bsl.zip by default, two controlled keys, and a reread after
    /// the game closes.
    /// </summary>
    private static readonly BloqueShaders Bloque = new()
    {
        Fichero = "config/iris.properties",
        PorDefecto = new() { Activados = false, Pack = "bsl.zip" },
        ClavesControladas = { "enableShaders", "shaderPack" },
        ReleerAlCerrar = true,
    };

    [Fact]
    public void MigraAplicaLasClavesControladasYRelee()
    {
        using var t = new CarpetaTemporal();
        t.Escribir("config/oculus.properties", "# viejo\nenableShaders=false\nshaderPack=viejo.zip\notra=1\n");
        var interruptor = new InterruptorShaders(t.Ruta, Bloque);
        var ajustes = new AjustesLocales { ShadersActivados = true };

        // Migrar leaves the old file renamed with a .migrado suffix. Aplicar then writes
        // iris.properties with the old comment and other keys kept in their order.
        interruptor.Migrar();
        Assert.True(File.Exists(t["config/oculus.properties.migrado"]));
        interruptor.Aplicar(ajustes);
        // Shaders are on and no pack is chosen, so the default bsl.zip replaces viejo.zip.
        Assert.Equal(new[] { "# viejo", "enableShaders=true", "shaderPack=bsl.zip", "otra=1" },
            File.ReadAllLines(t["config/iris.properties"]));

        t.Escribir("config/iris.properties", "enableShaders=true\nshaderPack=complementary.zip\n");
        // Releer reports a change and takes the pack the game wrote.
        Assert.True(interruptor.Releer(ajustes));
        Assert.Equal("complementary.zip", ajustes.ShaderPack);
    }

    [Fact]
    public void ApagadosNoTocanElPackYUnaRutaFueraSeRechaza()
    {
        using var t = new CarpetaTemporal();
        t.Escribir("config/iris.properties", "shaderPack=mio.zip\n");
        new InterruptorShaders(t.Ruta, Bloque).Aplicar(new AjustesLocales());
        // With shaders off, the user's own pack line stays, and enableShaders, absent before, is
        // appended at the end.
        Assert.Equal(new[] { "shaderPack=mio.zip", "enableShaders=false" }, File.ReadAllLines(t["config/iris.properties"]));

        var fuera = new InterruptorShaders(t.Ruta, new BloqueShaders { Fichero = "../iris.properties" });
        // The ../ path leaves the folder, so Aplicar throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => fuera.Aplicar(new AjustesLocales()));
    }
}
