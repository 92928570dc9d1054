/*
 * Builds the launcher's main window and wires its controls to saved local settings, the remote
 * pack manifest and a periodic server poll. The constructor loads settings, fills the controls,
 * attaches handlers, then starts the manifest load and session resume together and starts two
 * timers. The `_cargando` flag is shared by every save path: while it is set, control changes only
 * repaint and are not written to the settings file. Manifest loading sets the profile-dependent
 * parts (shaders, version badge, account list), and changing profile saves first and then reloads
 * the manifest for the new profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Nucleo.Autenticacion;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Servidor;
using Velopack;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Loaded once per window. Every handler below mutates this object and calls Guardar itself, so
    /// nothing is persisted unless that call is made.
    /// </summary>
    private readonly AjustesLocales _ajustes = AjustesLocales.Cargar();
    /// <summary>
    /// Starts true so the constructor can fill switches, selectors and the slider without their
    /// change handlers saving. It is only cleared in the finally of CargarManifiestoAsync.
    /// </summary>
    private bool _cargando = true;
    private readonly ClienteWeb _web = new(Http, new Uri(LocalizadorPack.BaseRemota, "/"));
    /// <summary>
    /// Starts at the same base tilt of 6 that the pointer handler adds its vertical offset to.
    /// </summary>
    private double _inclSkin = 6;
    private double _inclObjetivo = 6;
    /// <summary>
    /// Reset to 0 on every pointer move and set back to 999 when the pointer leaves the window, so
    /// 999 is also its value before any movement.
    /// </summary>
    private int _ratonQuieto = 999;
    private List<string> _datos = new();
    /// <summary>
    /// The updater is pointed at "releases/" under the same remote base the pack is located from.
    /// </summary>
    private readonly ActualizadorApp _actualizador = new(LocalizadorPack.BaseRemota + "releases/");

    public VentanaPrincipal()
    {
        InitializeComponent();
        CampoCarpeta.Text = CarpetaJuego;
        DeslizadorMemoria.Value = _ajustes.MemoriaMiB;
        // Only "admin" maps to index 1. Any other stored value, including null, shows the user
        // profile. The handler is not attached yet, so this does not reload anything.
        SelectorPerfil.SelectedIndex = _ajustes.Perfil == "admin" ? 1 : 0;
        PintarPerfil(_ajustes.Perfil == "admin");

        DeslizadorMemoria.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the slider, such as layout bounds. Only
            // a value change should relabel and save the memory setting.
            if (e.Property == RangeBase.ValueProperty) RefrescarMemoria();
        };
        InterruptorShaders.IsCheckedChanged += (_, _) => AlCambiarShaders();
        InterruptorCerrar.IsChecked = _ajustes.CerrarAlJugar;
        InterruptorCerrar.IsCheckedChanged += (_, _) =>
        {
            // The initial IsChecked assignment above runs before this handler exists, but later
            // loading passes are still blocked here.
            if (_cargando) return;
            _ajustes.CerrarAlJugar = InterruptorCerrar.IsChecked == true;
            _ajustes.Guardar();
        };
        InterruptorSinBordes.IsChecked = _ajustes.VentanaSinBordes;
        InterruptorSinBordes.IsCheckedChanged += (_, _) =>
        {
            if (_cargando) return;
            _ajustes.VentanaSinBordes = InterruptorSinBordes.IsChecked == true;
            _ajustes.Guardar();
        };
        SelectorShader.SelectionChanged += (_, _) => AlCambiarShaders();
        SelectorPerfil.SelectionChanged += (_, _) => AlCambiarPerfil();
        BotonNoPremium.Click += async (_, _) => await EntrarNoPremiumAsync();
        BotonConfirmarNoPremium.Click += (_, _) => ConfirmarNick();
        BotonCerrarNoPremium.Click += (_, _) => CerrarNick(false);
        // Un clic en una cuenta de la lista y entrar sin teclear nada.
        ListaCuentas.AddHandler(Button.ClickEvent, (_, e) =>
        {
            // The click source can be a child inside the button template, so the loop walks
            // parents until it reaches the Button or runs out.
            Control? origen = e.Source as Control;
            while (origen is not null && origen is not Button)
                origen = origen.Parent as Control;
            // Only buttons whose Tag is a non-empty string count. Anything else in the list is
            // ignored.
            if (origen is not Button { Tag: string nick } || string.IsNullOrEmpty(nick)) return;
            CampoNick.Text = nick;
            EtiquetaNick.IsVisible = false;
            ConfirmarNick();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        CampoNick.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) ConfirmarNick();
            if (e.Key == Key.Escape) CerrarNick(false);
        };
        BotonEntrar.Click += async (_, _) => await EntrarConMicrosoftAsync();
        BotonJugar.Click += async (_, _) => await JugarAsync();
        BotonCarpeta.Click += (_, _) => AbrirCarpeta();
        BotonRefrescar.Click += async (_, _) => await RefrescarPackAsync();
        BotonSesion.Click += async (_, _) =>
        {
            // With a session the button only toggles the account menu. Without one it starts the
            // Microsoft login instead.
            if (_sesion is not null) MenuSesion.IsVisible = !MenuSesion.IsVisible;
            else await EntrarConMicrosoftAsync();
        };
        BotonCerrarSesion.Click += async (_, _) => await CerrarSesionAsync();
        BotonDesinstalar.Click += (_, _) => AbrirDesinstalar();
        BotonCancelarDesinstalar.Click += (_, _) => CapaDesinstalar.IsVisible = false;
        BotonConfirmarDesinstalar.Click += async (_, _) => await DesinstalarAsync();
        // The null check covers pressing cancel when no login is running.
        BotonCancelarMicrosoft.Click += (_, _) => _cortarLogin?.Cancel();

        PointerMoved += (_, e) =>
        {
            // Skips when the skin panel is hidden or has not been laid out yet, because a
            // zero-width body has no meaningful centre.
            if (!PanelSkin.IsVisible || SkinCuerpo.Bounds.Width <= 0) return;
            Point punto = e.GetPosition(this);
            // TranslatePoint returns null when the two visuals share no common root, which the
            // next line guards.
            Point? centro = SkinCuerpo.TranslatePoint(new Point(SkinCuerpo.Bounds.Width / 2,
                SkinCuerpo.Bounds.Height / 2), this);
            if (centro is null) return;
            // Horizontal offset maps linearly to ±44 at 300 px. For example, a pointer 150 px
            // right of centre gives 150/300·44 = 22.
            _giroObjetivo = Math.Clamp((punto.X - centro.Value.X) / 300 * 44, -44, 44);
            // Vertical offset maps to 16 per 340 px, clamped to −15..16, so the target ranges from
            // −9 to 22. For example, 170 px below centre gives 6 + 8 = 14.
            _inclObjetivo = 6 + Math.Clamp((punto.Y - centro.Value.Y) / 340 * 16, -15, 16);
            _ratonQuieto = 0;
        };
        PointerExited += (_, _) => _ratonQuieto = 999;

        // Cualquier clic fuera del menú de la cuenta lo cierra.
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (MenuSesion.IsVisible)
            {
                for (Control? c = e.Source as Control; c is not null; c = c.Parent as Control)
                    if (ReferenceEquals(c, MenuSesion) || ReferenceEquals(c, BotonSesion)) return;
                MenuSesion.IsVisible = false;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Todo el panel de shaders está vivo: clicar en él enciende o
        // apaga, no solo el microinterruptor.
        CajaShaders.PointerPressed += (_, e) =>
        {
            // A press on the switch itself is left to the switch. Toggling here too would flip it
            // twice and undo the click.
            if (e.Source is ToggleButton) return;
            InterruptorShaders.IsChecked = !(InterruptorShaders.IsChecked ?? false);
        };
        // Relies on the slider's PropertyChanged handler to relabel and save.
        BotonPonerRecomendada.Click += (_, _) =>
            DeslizadorMemoria.Value = MemoriaRecomendadaMiB;
        BotonMemoriaRecomendada.Click += (_, _) =>
        {
            // Setting the same value raises no change notification, so RefrescarMemoria is called
            // explicitly to repaint even when the slider was already at the recommended value.
            DeslizadorMemoria.Value = MemoriaRecomendadaMiB;
            RefrescarMemoria();
            MedirCarpeta();
            CapaAjustes.IsVisible = true;                 // nada más pulsar, te recoloca
        };
        AvisoMemoria.PointerPressed += (_, e) =>
        {
            // Buttons inside the warning keep their own action. Only presses on the rest of the
            // warning open the settings.
            if (e.Source is Button) return;
            MedirCarpeta();
            CapaAjustes.IsVisible = true;
        };
        BotonCambiarCarpeta.Click += async (_, _) => await CambiarCarpetaAsync();
        BotonAjustes.Click += (_, _) => { MedirCarpeta(); CapaAjustes.IsVisible = true; };
        BotonCerrarAjustes.Click += (_, _) => CapaAjustes.IsVisible = false;
        CapaAjustes.PointerPressed += (_, e) =>
        {
            // Presses on the dimmed backdrop close the settings. A press anywhere inside
            // CajaAjustes or its descendants keeps them open.
            for (Control? c = e.Source as Control; c is not null; c = c.Parent as Control)
                if (ReferenceEquals(c, CajaAjustes)) return;
            CapaAjustes.IsVisible = false;
        };
        BotonActualizarLauncher.Click += async (_, _) => await ActualizarLauncherAsync();
        // Started without awaiting, so the window opens while the launcher version lookup runs.
        BuscarVersionDelLauncherAsync();

        // Sets the slider maximum before RefrescarMemoria labels the value, so a saved amount
        // above the cap is first lowered to it. That lowering fires the value handler, but
        // `_cargando` keeps it from saving.
        PrepararMemoria();
        string version = VersionVisible;
        if (version.Length > 0) Title = "EvsaVel MC · Launcher " + version;
        RefrescarMemoria();
        // The manifest load and the session resume run concurrently. Both tasks are handed on
        // unawaited, so the constructor returns immediately.
        Task<bool> manifiesto = CargarManifiestoAsync();
        Task sesion = ReanudarSesionAsync();
        SeguirTrasActualizarAsync(manifiesto, sesion);
        _ = ActualizarServidorAsync();
        _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _reloj.Tick += async (_, _) =>
        {
            // An exception escaping an async timer handler would not be caught by anything else,
            // so each tick swallows its own failure and the next tick still runs.
            try { await ActualizarServidorAsync(); }
            catch (Exception) { /* un fallo puntual no mata el reloj */ }
        };
        _reloj.Start();
        // Every 7 seconds the next entry of the rotating information is shown.
        _relojDatos = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _relojDatos.Tick += (_, _) => SiguienteDato();
        _relojDatos.Start();
    }

    /// <summary>
    /// A null or empty saved folder falls back to the default location under local application
    /// data.
    /// </summary>
    private string CarpetaJuego => string.IsNullOrEmpty(_ajustes.CarpetaJuego) ? CarpetaJuegoPorDefecto : _ajustes.CarpetaJuego;
    /// <summary>
    /// DoNotVerify returns the path even if the folder does not exist yet. AbrirCarpeta creates it
    /// when needed.
    /// </summary>
    public static string CarpetaJuegoPorDefecto => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "EvsaVel", "pack");

    // ------------------------------------------------------------------ datos

    private async Task<bool> CargarManifiestoAsync()
    {
        // Returns true when the manifest was applied and false on any failure. The finally still
        // clears the loading flag and refreshes the buttons in both cases.
        try
        {
            Estado("Buscando el pack…");
            // The manifest is requested for the saved profile, so AlCambiarPerfil must store the
            // new profile before calling this.
            Manifiesto m = await LocalizadorPack.Resolver().ManifiestoAsync(_ajustes.Perfil);
            _manifiesto = m;
            // PintarShaders sets the switch and the selector, and that fires AlCambiarShaders. With
            // the flag on, those handlers return early, so the new manifest's defaults are not saved
            // over the player's choice. It is set only once the manifest has arrived, so what the
            // player changes during the download is still saved. The finally clears it again.
            _cargando = true;        // que al cargar no vuelva a guardar
            EtiquetaServidor.Text = $"{m.Servidor} · Minecraft {m.Minecraft} · {m.Loader.Tipo} {m.Loader.Version}";
            PintarShaders(m.Shaders);
            PintarVersion();
            ArrancarDiscord();
            // The account list and its head images fill in the background. The status and return
            // value do not wait for them.
            _ = PintarCuentasAsync();
            // When nothing is installed, the status gives the number of files in the manifest.
            // Otherwise the pack is treated as ready, even if the installed version differs.
            Estado(_ajustes.VersionInstalada is null
                ? $"{m.Ficheros.Count} ficheros por instalar."
                : "Todo listo para jugar.");
            return true;
        }
        catch (Exception e)
        {
            Estado("No se encuentra el manifiesto del pack: " + e.Message);
            return false;
        }
        finally
        {
            _cargando = false;
            RefrescarBotones();
        }
    }

    private void PintarShaders(BloqueShaders? bloque)
    {
        // A manifest without a shader block disables both controls and leaves the saved shader
        // choice untouched.
        if (bloque is null)
        {
            InterruptorShaders.IsEnabled = false;
            SelectorShader.IsEnabled = false;
            return;
        }
        // Saved choices win over the manifest defaults. They are read before the controls change,
        // because each change runs AlCambiarShaders, which saves what the controls show.
        bool activados = _ajustes.ShadersActivados ?? bloque.PorDefecto.Activados;
        string pack = _ajustes.ShaderPack ?? bloque.PorDefecto.Pack;
        SelectorShader.ItemsSource = bloque.Packs.Select(p => p.Nombre).ToList();
        // A saved pack file that is no longer in the manifest gives −1, and the selector falls
        // back to the first pack.
        int indice = bloque.Packs.FindIndex(p => p.Fichero == pack);
        SelectorShader.SelectedIndex = indice >= 0 ? indice : 0;
        InterruptorShaders.IsChecked = activados;
        // The pack selector is only usable while shaders are on. AlCambiarShaders keeps this rule
        // when the switch changes.
        SelectorShader.IsEnabled = activados;
        DescribirShaders(bloque);
    }

    private void DescribirShaders(BloqueShaders bloque)
    {
        bool activados = InterruptorShaders.IsChecked == true;
        IconoShaders.Fill = Pincel(activados ? "#E8B84B" : "#5A6675");
        if (!activados) { EtiquetaShaderActual.Text = "Apagados"; return; }
        int indice = SelectorShader.SelectedIndex;
        // A selection outside the pack list shows the generic "activados" label instead of
        // throwing.
        string nombre = indice >= 0 && indice < bloque.Packs.Count
            ? bloque.Packs[indice].Nombre : "activados";
        EtiquetaShaderActual.Text = nombre;
    }

    private void PintarVersion(string? forzar = null)
    {
        // A forced text replaces the label and dot and returns at once, leaving the update notice
        // and border as they were.
        if (forzar is not null)
        {
            PuntoVersion.Fill = Pincel("#E8B84B");
            EtiquetaVersion.Text = forzar;
            return;
        }
        if (_manifiesto is null)
        {
            PuntoVersion.Fill = Pincel("#6C7686");
            EtiquetaVersion.Text = "Modpack —";
            AvisoActualizacion.IsVisible = false;
            return;
        }
        // Three states follow: nothing installed, the installed version equal to the manifest's
        // ignoring case, or a different installed version, which is shown as an update.
        string nueva = _manifiesto.VersionPack, instalada = _ajustes.VersionInstalada;
        if (instalada is null)
        {
            PuntoVersion.Fill = Pincel("#6C7686");
            EtiquetaVersion.Text = "Modpack " + nueva;
            BordeVersion.BorderBrush = Pincel("#3DFFFFFF");
            AvisoActualizacion.IsVisible = true;
            TextoAviso.Text = nueva + " lista para instalar";
        }
        else if (string.Equals(instalada, nueva, StringComparison.OrdinalIgnoreCase))
        {
            PuntoVersion.Fill = Pincel("#4ECB71");
            EtiquetaVersion.Text = "Modpack " + nueva;
            BordeVersion.BorderBrush = Pincel("#3D4ECB71");
            AvisoActualizacion.IsVisible = false;
        }
        else
        {
            PuntoVersion.Fill = Pincel("#E8B84B");
            EtiquetaVersion.Text = "Modpack " + nueva + " nueva";
            BordeVersion.BorderBrush = Pincel("#7AE8B84B");
            AvisoActualizacion.IsVisible = true;
            TextoAviso.Text = "Nueva versión " + nueva + " disponible";
        }
    }

    /// <summary>El color de la barra según lo cargado que esté el PC.</summary>
    private static IBrush ColorCarga(double pct) => Pincel(pct switch
    {
        < 60 => "#4ECB71", < 80 => "#9FCB4E", < 90 => "#E8B84B", _ => "#E5534B",
    });

    /// <summary>
    /// A new brush is parsed on every call, and a malformed hex string throws from Color.Parse.
    /// </summary>
    private static IBrush Pincel(string hex) =>
        new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Uses the GC's view of available memory, converted to MiB. For example, 16 GiB gives 16384.
    /// </summary>
    private static int RamTotalMiB =>
        (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);

    private string VersionVisible
    {
        get
        {
            string v = _actualizador.VersionActual;
            // When the updater reports no version, the assembly's Major.Minor.Build is used. A
            // missing assembly version gives "", and the title is then left unchanged.
            if (v == "—") { Version? a = typeof(VentanaPrincipal).Assembly.GetName().Version; v = a is null ? "" : $"{a.Major}.{a.Minor}.{a.Build}"; }
            return ComoV(v);
        }
    }

    /// <summary>"1.0.5" y "1.0.5-1" los dos son "V5".</summary>
    private static string ComoV(string version)
    {
        // For other inputs, "2.1.0" becomes "V2.1.0", because only the "1.0." prefix is stripped.
        if (version.Length == 0) return "";
        return version.StartsWith("1.0.", StringComparison.Ordinal)
            ? "V" + version[4..].Split('-')[0]
            : "V" + version;
    }

    private static int MemoriaRecomendadaMiB
    {
        get
        {
            int total = RamTotalMiB;
            // Takes 40% of RAM rounded down to whole GiB and kept within 4–12 GiB. 16384 MiB gives
            // 6553 → 6144. 8192 MiB gives 3276 → 3072, which is raised to 4096. Unknown RAM gives
            // 6144.
            return total <= 0 ? 6144 : Math.Clamp((int)(total * 0.4) / 1024 * 1024, 4096, 12288);
        }
    }

    private void PrepararMemoria()
    {
        int total = RamTotalMiB;
        if (total <= 0) return;
        // The cap is 85% of RAM rounded down to whole GiB, kept within 4–32 GiB. For example,
        // 16384 MiB gives 13926 → 13312.
        int maximo = Math.Clamp((int)(total * 0.85) / 1024 * 1024, 4096, 32768);
        DeslizadorMemoria.Maximum = maximo;                 // nunca el 100 %
        if (DeslizadorMemoria.Value > maximo) DeslizadorMemoria.Value = maximo;
        // Zonas del carril: verde hasta el 40 %, amarillo hasta el 55 %,
        // naranja hasta el 70 %. Más allá, rojo.
        double Posicion(double parte)
        {
            double minimo = DeslizadorMemoria.Minimum;
            // Converts a share of total RAM into a 0..1 position along the slider's range. With
            // 16384 MiB and a cap of 13312, the 40% mark (6553.6 MiB) sits at (6553.6 −
            // Minimum)/(13312 − Minimum).
            return maximo <= minimo ? 1 : Math.Clamp((total * parte - minimo) / (maximo - minimo), 0, 1);
        }
        double pasoVerde = Posicion(0.40), finVerde = Posicion(0.55), finNaranja = Posicion(0.70);
        var pincel = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        // Two stops of the same colour at both ends of a zone give hard edges between zones
        // instead of a blend.
        void Parada(string color, double desde, double hasta)
        {
            pincel.GradientStops.Add(new GradientStop(Color.Parse(color), desde));
            pincel.GradientStops.Add(new GradientStop(Color.Parse(color), hasta));
        }
        Parada("#3EBE64", 0, pasoVerde);
        Parada("#E8C24B", pasoVerde, finVerde);
        Parada("#E5904B", finVerde, finNaranja);
        Parada("#E5534B", finNaranja, 1);
        BarraMemoria.Background = pincel;
    }

    private void RefrescarMemoria()
    {
        int mib = (int)DeslizadorMemoria.Value;
        EtiquetaMemoria.Text = $"{mib} MB";
        int total = RamTotalMiB;
        // Thresholds are ratios of the chosen amount to total RAM. For example, 8192 of 16384 is
        // 0.5, which falls in the second band. Unknown RAM shows no text.
        EtiquetaAvisoMemoria.Text = total <= 0 ? "" : (mib / (double)total) switch
        {
            <= 0.40 => $"Holgado. Este PC tiene {total / 1024.0:0.#} GB y a Windows le sobra sitio.",
            <= 0.55 => $"Justo, pero bien. Este PC tiene {total / 1024.0:0.#} GB.",
            <= 0.70 => $"Aprieta. Con {total / 1024.0:0.#} GB en total, a Windows le queda poco.",
            _ => $"Demasiado. Con {total / 1024.0:0.#} GB, darle tanto a Minecraft lo hace ir PEOR: " +
                 "el sistema empieza a tirar de disco.",
        };
        int recomendada = MemoriaRecomendadaMiB;
        EtiquetaRecomendada.Text = $"Recomendado en este PC: {recomendada / 1024} GB";
        // The "use recommended" button is disabled only when the slider already equals the
        // recommended amount exactly.
        BotonPonerRecomendada.IsEnabled = mib != recomendada;
        PintarAvisoMemoria(mib, recomendada);
        // Repainting always happens, but saving is skipped while loading or when the value equals
        // the stored one, so unchanged redraws do not rewrite the file.
        if (_cargando || mib == _ajustes.MemoriaMiB) return;
        _ajustes.MemoriaMiB = mib;
        _ajustes.Guardar();
    }

    private void PintarAvisoMemoria(int mib, int recomendada)
    {
        bool poco = mib < recomendada;
        // The warning shows only below the recommended amount. Going above it never shows it.
        AvisoMemoria.IsVisible = poco;
        if (!poco) return;
        TextoAvisoMemoria.Text = $"Minecraft va con {mib / 1024.0:0.#} GB. Lo recomendado aquí son {recomendada / 1024} GB.";

    }

    private void AlCambiarShaders()
    {
        // Without a loaded manifest shader block there is nothing to map the selector index to, so
        // nothing is saved.
        if (_cargando || _manifiesto?.Shaders is not BloqueShaders bloque) return;
        bool activados = InterruptorShaders.IsChecked == true;
        SelectorShader.IsEnabled = activados;
        _ajustes.ShadersActivados = activados;
        int indice = SelectorShader.SelectedIndex;
        // An out-of-range selection keeps the previously saved pack and saves only the on/off
        // state.
        if (indice >= 0 && indice < bloque.Packs.Count) _ajustes.ShaderPack = bloque.Packs[indice].Fichero;
        DescribirShaders(bloque);
        _ajustes.Guardar();
    }

    private void AlCambiarPerfil()
    {
        if (_cargando) return;
        bool admin = SelectorPerfil.SelectedIndex == 1;
        // The profile is saved before the reload below, because CargarManifiestoAsync reads it
        // from the settings.
        _ajustes.Perfil = admin ? "admin" : "usuario";
        _ajustes.Guardar();
        EtiquetaPerfil.Text = admin
            ? "El servidor comprueba tu cuenta antes de dártelo. Si no eres Tomás, el manifiesto de Admin no se descarga."
            : "El perfil Admin añade WorldEdit. El servidor comprueba quién eres: tener el mod no da permisos.";
        PintarPerfil(admin);
        // The reload is not awaited. Its finally sets `_cargando` false again once it finishes.
        _ = CargarManifiestoAsync();
    }


    private void PintarPerfil(bool admin)
    {
        TextoPerfil.Text = admin ? "Admin" : "Usuario";
        PuntoPerfil.Fill = Pincel(admin ? "#E8B84B" : "#6C7686");
        TextoPerfil.Foreground = Pincel(admin ? "#E8B84B" : "#8895A6");
        BordePerfil.BorderBrush = Pincel(admin ? "#3DE8B84B" : "#3DFFFFFF");
        
    }

    private void AbrirCarpeta()
    {
        // Creating the folder first lets the shell open it on a fresh install. Shell execute is
        // needed to open a folder path with the system file browser.
        Directory.CreateDirectory(CarpetaJuego);
        Process.Start(new ProcessStartInfo(CarpetaJuego) { UseShellExecute = true });
    }


    // ------------------------------------------------------------- no premium


    /// <summary>Pide el nombre y entra si el servidor lo deja libre.</summary>
    private async Task<bool> EntrarNoPremiumAsync()
    {
        // A cancelled or refused nick returns false and leaves the current session as it was.
        if (!await PedirNickAsync()) return false;
        // The nick is read from the settings, not from the text box.
        _sesion = await new ProveedorNoPremium(_ajustes.NickNoPremium).IniciarSesionAsync();
        PintarSesion(_sesion, "No premium · sin cuenta original");
        RefrescarBotones();
        await ActualizarEstadisticasAsync();
        return true;
    }

    private async Task PintarCuentasAsync()
    {
        List<CuentaNoPremium>? cuentas = _manifiesto?.Cuentas;
        // A missing or empty account list hides the whole block.
        if (cuentas is null || cuentas.Count <= 0) { BloqueCuentas.IsVisible = false; return; }

        var filas = cuentas.Select(c => new FilaCuenta(c.Premium, c.Nick, c.Color)).ToList();
        ListaCuentas.ItemsSource = filas;
        CabezasCuentas.ItemsSource = filas;
        BloqueCuentas.IsVisible = true;
        // All heads are fetched at once at 64 px, and each row is filled as its request completes.
        // The same row objects back both lists, so the rebinding below refreshes both.
        await Task.WhenAll(filas.Select(async f => f.Cabeza = await Cabezas.ObtenerAsync(f.Premium, 64)));
        // Hecho recogiendo y volviendo a poner las filas: el panel no lo detecta
        // él solo cuando una fila ya enlazada se vuelve a escribir.
        ListaCuentas.ItemsSource = null;
        ListaCuentas.ItemsSource = filas;
        CabezasCuentas.ItemsSource = null;
        CabezasCuentas.ItemsSource = filas;
    }
}
