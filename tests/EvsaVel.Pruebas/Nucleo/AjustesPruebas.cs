/*
 * Checks that a missing or malformed settings file gives the defaults (profile usuario, 6144 MiB,
 * shaders unset) and that a saved value survives a reload. XDG_DATA_HOME is redirected to a
 * temporary folder and reset in finally, even when an assertion fails.
 */
using EvsaVel.Nucleo.Ajustes;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class AjustesPruebas
{
    [Fact]
    public void SinFicheroOIlegiblesValenLosDeSiempre()
    {
        using var t = new CarpetaTemporal();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", t.Ruta);
        try
        {
            Assert.Equal("usuario", AjustesLocales.Cargar().Perfil);
            // Written at the path Cargar reads under XDG_DATA_HOME.
            t.Escribir("EvsaVel/launcher/ajustes.json", "{ esto no es json");
            var ajustes = AjustesLocales.Cargar();
            Assert.Equal(("usuario", 6144, null), (ajustes.Perfil, ajustes.MemoriaMiB, ajustes.ShadersActivados));

            ajustes.ShaderPack = "Suaves.zip";
            ajustes.Guardar();
            Assert.Equal("Suaves.zip", AjustesLocales.Cargar().ShaderPack);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
