using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using EvsaVel.Escritorio;
using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Sustitutos;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;

namespace EvsaVel.Pruebas.Escritorio;

/// <summary>Los trabajos de la ventana contra la web del servidor sustituta y el juego sustituto.</summary>
public sealed class VentanaConServidorPruebas : IDisposable
{
    private readonly CarpetaTemporal _t = new();
    private readonly WebApplication _web;
    private VentanaPrincipal? _ventana;
    /// <summary>
    /// Paired by index with valores in the constructor; Dispose clears the same list.
    /// </summary>
    private static readonly string[] Variables = ["EVSAVEL_ORIGEN", "EVSAVEL_CABEZAS", "EVSAVEL_JAVA", "XDG_DATA_HOME", "XDG_RUNTIME_DIR"];

    public VentanaConServidorPruebas()
    {
        // Each file under datos goes to the same relative path under web/, with the leading datos/
        // segment cut off. Escribir with empty text yields the target path, which File.Copy then
        // overwrites.
        foreach (var f in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "datos"), "*", SearchOption.AllDirectories))
            File.Copy(f, _t.Escribir("web/" + Path.GetRelativePath(AppContext.BaseDirectory, f)["datos/".Length..], ""), true);
        string url = $"http://127.0.0.1:{ServidorPrueba.PuertoLibre()}/";
        _web = ServidorWeb.Crear(url, _t["web"]);
        // Started synchronously so the server is already listening before any window asks for the
        // manifest.
        _web.StartAsync().GetAwaiter().GetResult();
        string[] valores = [url + "pack/", url, Ayuda.DelRepositorio("stubs/Juego/java"), _t["local"], _t.Ruta];
        for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], valores[i]);
    }

    private VentanaPrincipal Abrir()
    {
        _ventana = new VentanaPrincipal();
        _ventana.Show();
        return _ventana;
    }

    /// <summary>
    /// Looks up a named control in the window opened last; it only works after Abrir.
    /// </summary>
    private T C<T>(string nombre) where T : Control => _ventana!.FindControl<T>(nombre)!;
    /// <summary>
    /// Raises the click event directly, so the button's handlers run without any pointer input.
    /// </summary>
    private void Pulsar(string boton) => C<Button>(boton).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Polls until the text block shows exactly the given text; the second delegate reads the
    /// current text as well.
    /// </summary>
    private Task Texto(string control, string texto) =>
        Ayuda.HastaQue(() => C<TextBlock>(control).Text == texto, () => C<TextBlock>(control).Text);

    /// <summary>
    /// Opens the non-premium dialog once and confirms each nick in turn, so earlier nicks can be
    /// rejected before the last one. It returns when the player label shows the last nick.
    /// </summary>
    private async Task EntrarSinCuenta(params string[] nicks)
    {
        Pulsar("BotonNoPremium");
        foreach (string nick in nicks)
        {
            C<TextBox>("CampoNick").Text = nick;
            Pulsar("BotonConfirmarNoPremium");
        }
        await Texto("EtiquetaJugador", nicks[^1]);
    }

    [AvaloniaFact]
    public async Task AbreYCargaElManifiesto()
    {
        Abrir();
        await Texto("EtiquetaServidor", "EvsaVel · Minecraft 1.21.1 · NeoForge 21.1.77");
        await Texto("EtiquetaEstado", "6 ficheros por instalar.");
        Assert.Equal("Modpack 1.0.0", C<TextBlock>("EtiquetaVersion").Text);
    }

    [AvaloniaFact]
    public async Task PanelDelServidorEnLineaYCaido()
    {
        Abrir();
        await Texto("EtiquetaEstadoServidor", "Servidor en línea");
        Assert.Equal("2 / 20", C<TextBlock>("EtiquetaConectados").Text);
        Assert.Equal("2,4 GB", C<TextBlock>("DatoMundo").Text);
        // The MOTD is split into inline runs, and one of them must carry the text "EvsaVel ".
        Assert.Contains(C<SelectableTextBlock>("EtiquetaMotd").Inlines!, i => i is Avalonia.Controls.Documents.Run { Text: "EvsaVel " });
        _ventana!.Close();

        // servidor.json is reread on every /api/estado request, so flipping en_linea to false
        // changes the next window's panel without restarting the server.
        File.WriteAllText(_t["web/servidor.json"], File.ReadAllText(_t["web/servidor.json"]).Replace("\"en_linea\": true", "\"en_linea\": false"));
        Abrir();
        await Texto("EtiquetaEstadoServidor", "Servidor caído");
        Assert.Equal("apagado", C<TextBlock>("DatoEncendido").Text);
        _ventana!.Close();

        // With the server stopped, the status request cannot connect, and the window shows that it
        // has no connection to the web.
        await _web.StopAsync();
        Abrir();
        await Texto("EtiquetaEstadoServidor", "Sin conexión con la web");
    }

    [AvaloniaFact]
    public async Task ElPodioHastaQueSalenTusNumeros()
    {
        Abrir();
        // The leaderboard shows its three entries while no one is signed in. Signing in as Luna
        // swaps it for her own statistics panel.
        await Ayuda.HastaQue(() => C<ItemsControl>("ListaTop").ItemCount == 3);
        Assert.True(C<Control>("PanelTop").IsVisible);

        await EntrarSinCuenta("Luna");
        await Texto("EstHoras", "96 h");
        Assert.True(C<Control>("PanelEstadisticas").IsVisible);
        Assert.False(C<Control>("PanelTop").IsVisible);
    }

    [AvaloniaFact]
    public async Task ElNickRechazaJoYJoseYAceptaUnoBueno()
    {
        Abrir();
        Pulsar("BotonNoPremium");
        C<TextBox>("CampoNick").Text = "jo";
        Pulsar("BotonConfirmarNoPremium");
        // "jo" is too short and "José" fails the character check; in both cases the dialog stays
        // open.
        Assert.Equal("Tiene que tener entre 3 y 16 caracteres.", C<TextBlock>("EtiquetaNick").Text);
        C<TextBox>("CampoNick").Text = "José";
        Pulsar("BotonConfirmarNoPremium");
        Assert.StartsWith("Solo valen letras", C<TextBlock>("EtiquetaNick").Text);
        Assert.True(C<Control>("CapaNoPremium").IsVisible);

        await EntrarSinCuenta("Ana_Prueba");
        Assert.False(C<Control>("CapaNoPremium").IsVisible);
        // The accepted nick is written to the local settings at once.
        Assert.Equal("Ana_Prueba", AjustesLocales.Cargar().NickNoPremium);
    }

    [AvaloniaFact]
    public async Task UnaPielDeBrazoEstrechoSePintaEstrecha()
    {
        using (var piel = SKBitmap.Decode(_t["web/skin.png"]))
        {
            // El brazo estrecho mide tres píxeles: deja vacías las columnas 50-55 arriba y 54-55 en los lados.
            for (int y = 16; y < 32; y++)
                for (int x = y < 20 ? 50 : 54; x < 56; x++) piel.SetPixel(x, y, SKColors.Transparent);
            // The served skin.png is replaced, so every skin route read after this returns the
            // narrow-arm version.
            File.WriteAllBytes(_t["web/skin.png"], piel.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        Abrir();
        await EntrarSinCuenta("Alex_Estrecha");
        // SkinCuerpo's Estrecho flag must turn true once the skin has been loaded and its pixels
        // read.
        await Ayuda.HastaQue(() => C<SkinTresD>("SkinCuerpo").Estrecho);
    }

    [AvaloniaFact]
    public async Task JugarDePrincipioAFin()
    {
        Abrir();
        await Texto("EtiquetaEstado", "6 ficheros por instalar.");
        // Playing without a session first opens the non-premium dialog. Confirming the nick lets
        // the run go on through install and launch to the end of the session.
        Pulsar("BotonJugar");
        await Ayuda.HastaQue(() => C<Control>("CapaNoPremium").IsVisible);
        C<TextBox>("CampoNick").Text = "Ana_Prueba";
        Pulsar("BotonConfirmarNoPremium");
        await Texto("EtiquetaEstado", "Sesión terminada.");

        var ajustes = AjustesLocales.Cargar();
        // The game installs under XDG_DATA_HOME/EvsaVel/pack, and XDG_DATA_HOME is _t["local"]
        // here.
        string juego = Path.Combine(_t["local"], "EvsaVel", "pack");
        Assert.Equal("1.0.0", ajustes.VersionInstalada);
        Assert.True(File.Exists(Path.Combine(juego, "mods/evsavel-nucleo.jar")));
        Assert.False(File.Exists(Path.Combine(juego, "config/xaero/minimapa.txt")));
        // The pack's config correction left this line, indent included, in the client config.
        Assert.Contains("  menuPrincipal = \"evsavel\"", File.ReadAllLines(Path.Combine(juego, "config/evsavel-cliente.toml")));
        string[] argumentos = File.ReadAllLines(Path.Combine(juego, "argumentos-juego.txt"));
        Assert.Contains($"-Xmx{ajustes.MemoriaMiB}M", argumentos);
        Assert.Equal("Ana_Prueba", argumentos[Array.IndexOf(argumentos, "--username") + 1]);
        // Los shaders se aplicaron encendidos (el pack los trae así) y el jugador los apagó en el juego.
        Assert.False(ajustes.ShadersActivados);
        Assert.Contains("enableShaders=false", File.ReadAllLines(Path.Combine(juego, "config/iris.properties")));
        Assert.False(C<ToggleSwitch>("InterruptorShaders").IsChecked);
    }

    [AvaloniaFact]
    public async Task RefrescarVeUnPackNuevo()
    {
        // Saving 1.0.0 as the installed version makes the first load report nothing to do.
        new AjustesLocales { VersionInstalada = "1.0.0" }.Guardar();
        Abrir();
        await Texto("EtiquetaEstado", "Todo listo para jugar.");
        string plantilla = _t["web/pack/manifest-usuario.json"];
        // Replacing every quoted 1.0.0 in the template on disk is enough, because the manifest
        // route rereads the template on each request.
        File.WriteAllText(plantilla, File.ReadAllText(plantilla).Replace("\"1.0.0\"", "\"1.1.0\""));

        Pulsar("BotonRefrescar");
        await Texto("EtiquetaEstado", "Hay versión nueva: 1.1.0 (tienes la 1.0.0). Dale a JUGAR y se actualiza solo.");
        Assert.Equal("Modpack 1.1.0 nueva", C<TextBlock>("EtiquetaVersion").Text);
    }

    [AvaloniaFact]
    public async Task LosAjustesSeGuardan()
    {
        Abrir();
        await Texto("EtiquetaEstado", "6 ficheros por instalar.");
        // Each control change is saved at once, as the reload right after it shows.
        C<Slider>("DeslizadorMemoria").Value = 4096;
        Assert.Equal(4096, AjustesLocales.Cargar().MemoriaMiB);

        C<ComboBox>("SelectorShader").SelectedIndex = 1;
        Assert.Equal("Nitidos.zip", AjustesLocales.Cargar().ShaderPack);
        C<ToggleSwitch>("InterruptorShaders").IsChecked = false;
        Assert.False(AjustesLocales.Cargar().ShadersActivados);

        // Index 1 is the admin profile, whose manifest lists seven files to install.
        C<ComboBox>("SelectorPerfil").SelectedIndex = 1;
        // Lo que se toca mientras baja el manifiesto del perfil nuevo también se guarda.
        C<ToggleSwitch>("InterruptorCerrar").IsChecked = true;
        await Texto("EtiquetaEstado", "7 ficheros por instalar.");
        Assert.True(AjustesLocales.Cargar().CerrarAlJugar);
        Assert.Equal("admin", AjustesLocales.Cargar().Perfil);
        Assert.Equal("Admin", C<TextBlock>("TextoPerfil").Text);
    }

    public void Dispose()
    {
        // The window closes before the server goes away, and the variables are cleared before the
        // folder they point into is deleted.
        _ventana?.Close();
        foreach (string variable in Variables) Environment.SetEnvironmentVariable(variable, null);
        _web.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _t.Dispose();
    }
}
