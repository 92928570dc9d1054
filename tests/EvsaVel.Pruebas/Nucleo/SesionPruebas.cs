/*
 * Exercises Microsoft and offline sign-in against local session services that ServiciosSesion
 * builds from a copy of cuenta.json. Each test gets its own temporary folder, services on a free
 * loopback port, and EVSAVEL_SESION set to their URL, and all of these are torn down afterwards.
 * Providers are built fresh over the same datos folder, so a second instance sees what the first
 * one saved. Rejections are produced by flipping flags in the copied account file.
 */
using System.Web;
using EvsaVel.Nucleo.Autenticacion;
using EvsaVel.Sustitutos;
using Microsoft.AspNetCore.Builder;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class SesionPruebas : IAsyncLifetime
{
    private readonly CarpetaTemporal _t = new();
    private WebApplication _servicios = null!;
    private readonly HttpClient _navegador = new();

    public async Task InitializeAsync()
    {
        // The file is copied so tests can edit the account without touching the one in the build
        // output.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "cuenta.json"), _t["cuenta.json"]);
        string url = $"http://127.0.0.1:{ServidorPrueba.PuertoLibre()}/";
        _servicios = ServiciosSesion.Crear(url, _t["cuenta.json"]);
        await _servicios.StartAsync();
        Environment.SetEnvironmentVariable("EVSAVEL_SESION", url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("EVSAVEL_SESION", null);
        await _servicios.DisposeAsync();
        _t.Dispose();
    }

    /// <summary>Un navegador que sigue la página de Microsoft hasta la vuelta al launcher.</summary>
    private void Navegar(Uri uri) => _ = _navegador.GetAsync(uri);

    private ProveedorMicrosoft Proveedor(Action<Uri>? navegador = null) =>
        new(_t["datos"], null, navegador ?? Navegar);

    [Fact]
    public async Task EntraGuardaLaCuentaReanudaYCierra()
    {
        SesionMinecraft sesion = await Proveedor().IniciarSesionAsync();
        Assert.Equal("Alex_EvsaVel", sesion.Nombre);
        Assert.False(sesion.EsNoPremium);

        var otraVez = Proveedor();
        Assert.True(otraVez.PuedeReanudar);
        Assert.Equal("Alex_EvsaVel", (await otraVez.ReanudarAsync())!.Nombre);

        otraVez.CerrarSesion();
        Assert.False(otraVez.PuedeReanudar);
        Assert.Null(await otraVez.ReanudarAsync());
    }

    [Fact]
    public async Task UnaVueltaConOtroEstadoNoSeAcepta()
    {
        Task<HttpResponseMessage>? falsa = null;
        var sesion = await Proveedor(uri =>
        {
            // The forged return goes to the same redirect_uri the login page would use, but with a
            // wrong state, and it is sent before the real navigation starts.
            string vuelta = HttpUtility.ParseQueryString(uri.Query)["redirect_uri"]!;
            falsa = Task.Run(async () =>
            {
                var respuesta = await _navegador.GetAsync(vuelta + "?code=colado&state=otro");
                Navegar(uri);
                return respuesta;
            });
        }).IniciarSesionAsync();

        // The forged callback is answered with 400, yet the real one that follows still completes
        // the sign-in.
        Assert.Equal(400, (int)(await falsa!).StatusCode);
        Assert.Equal("Alex_EvsaVel", sesion.Nombre);
    }

    [Theory]
    [InlineData("app_permitida", typeof(PermisoPendienteException))]
    [InlineData("juego", typeof(AutenticacionException))]
    [InlineData("perfil_xbox", typeof(AutenticacionException))]
    public async Task LosRechazosSeExplican(string clave, Type esperada)
    {
        // Turns one true flag in the account file to false. The exact type check expects
        // PermisoPendienteException for app_permitida and the base AutenticacionException for the
        // other two.
        File.WriteAllText(_t["cuenta.json"], File.ReadAllText(_t["cuenta.json"]).Replace($"\"{clave}\": true", $"\"{clave}\": false"));
        var error = await Assert.ThrowsAnyAsync<AutenticacionException>(() => Proveedor().IniciarSesionAsync());
        Assert.IsType(esperada, error);
        // A failed sign-in leaves nothing to resume.
        Assert.False(Proveedor().PuedeReanudar);
    }

    [Fact]
    public async Task SinCuentaOriginalElUuidEsElDeSiempre()
    {
        var sesion = await new ProveedorNoPremium("Notch").IniciarSesionAsync();
        Assert.Equal("b50ad385829d3141a2167e7d7539ba7f", sesion.Uuid);
        Assert.True(sesion.EsNoPremium);
    }
}
