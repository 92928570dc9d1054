using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EvsaVel.Nucleo;
using EvsaVel.Nucleo.Autenticacion;
using EvsaVel.Nucleo.Juego;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Servidor;
using EvsaVel.Nucleo.Shaders;
using EvsaVel.Nucleo.Sincronizacion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    #region Nick no premium

    private Task<bool> PedirNickAsync()
    {
        // The saved nick is offered first, otherwise the system user name. That name may not fit
        // the pattern, and ConfirmarNick checks it anyway.
        CampoNick.Text = _ajustes.NickNoPremium ?? Environment.UserName;
        EtiquetaNick.IsVisible = false;
        PintarCuentasAsync();
        AvisoSoloPremium.IsVisible = _ultimoEstado?.SoloPremium == true;
        CapaNoPremium.IsVisible = true;
        CampoNick.Focus();
        CampoNick.SelectAll();
        // The task only finishes when CerrarNick runs: true after a valid nick has been saved.
        _esperaNick = new TaskCompletionSource<bool>();
        return _esperaNick.Task;
    }

    private void ConfirmarNick()
    {
        string nick = (CampoNick.Text ?? "").Trim();

        // Only 3 to 16 ASCII letters, digits or underscores are accepted. The length is checked
        // first, so "jo" gets the length message and "José" gets the characters message.
        if (!Regex.IsMatch(nick, "^[A-Za-z0-9_]{3,16}$"))
        {
            EtiquetaNick.Text = nick.Length is < 3 or > 16
                ? "Tiene que tener entre 3 y 16 caracteres."
                : "Solo valen letras, números y guion bajo. Ni espacios ni acentos.";
            EtiquetaNick.IsVisible = true;
            return;
        }

        _ajustes.NickNoPremium = nick;
        _ajustes.Guardar();
        CerrarNick(true);
    }

    /// <summary>Una cabeza de las cuentas del servidor: entrar con esa cuenta, como un clic en la lista del aviso.</summary>
    private void CabezaPulsada(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not FilaCuenta { Nick.Length: > 0 } fila) return;
        if (_esperaNick is null)
        {
            if (_ocupado) return;
            _ = EntrarNoPremiumAsync();
        }
        CampoNick.Text = fila.Nick;
        EtiquetaNick.IsVisible = false;
        ConfirmarNick();
    }

    private void CerrarNick(bool aceptado)
    {
        CapaNoPremium.IsVisible = false;
        // The field is cleared before the result is set, so if a continuation opens a new prompt
        // during TrySetResult, its fresh source is not wiped afterwards. TrySetResult also makes a
        // second close do nothing.
        TaskCompletionSource<bool>? espera = _esperaNick;
        _esperaNick = null;
        espera?.TrySetResult(aceptado);
    }

    #endregion

    #region Flecha del pack (datos curiosos sacados de la propia web)

    // ─── Datos curiosos ─────────────────────────────────────────────────────
    // Se calculan con lo que ya trae el sondeo de estado, sin ir a la web.
    private void PrepararDatos(EstadoServidor estado, List<EstadisticasJugador> top)
    {
        var lista = new List<string>();

        if (top != null && top.Count > 0)
        {
            // The totals only cover the players in the list that was passed in.
            double horas = top.Sum(j => j.Horas);
            double km = top.Sum(j => j.Km);
            int minados = top.Sum(j => j.Minados);
            int cofres = top.Sum(j => j.Cofres);
            int diamantes = top.Sum(j => j.Diamantes);
            int muertes = top.Sum(j => j.Muertes);

            lista.Add($"Entre todos lleváis {horas:N0} horas en EvsaVel.");
            // One marathon is 42.195 km, so 422 km shows as 10 maratones.
            lista.Add($"Habéis recorrido {km:N0} km. Eso es {km / 42.195:0.#} maratones.");
            lista.Add($"{minados:N0} bloques picados entre todos.");
            lista.Add($"{cofres:N0} cofres abiertos. Alguien tiene un problema.");
            lista.Add($"{diamantes:N0} diamantes encontrados.");
            lista.Add($"{muertes:N0} muertes en total. Todas evitables, dicen.");

            var masPica = top.MaxBy(j => j.Minados);
            if (masPica != null) lista.Add($"{masPica.Nick} es quien más pica: {masPica.Minados:N0} bloques.");

            var masAnda = top.MaxBy(j => j.Km);
            if (masAnda != null) lista.Add($"{masAnda.Nick} es el que más anda: {masAnda.Km:N0} km.");

            // Only players with at least 5 hours count, so a newcomer with no deaths after a few
            // minutes can't take this line. Nobody qualifying means no line.
            var menosMuere = top.Where(j => j.Horas >= 5).MinBy(j => j.Muertes);
            if (menosMuere != null) lista.Add($"{menosMuere.Nick} solo ha muerto {menosMuere.Muertes} veces en {menosMuere.Horas:0.#} h.");

            var masDiamantes = top.MaxBy(j => j.Diamantes);
            // Not shown when the leader has no diamonds.
            if (masDiamantes != null && masDiamantes.Diamantes > 0) lista.Add($"{masDiamantes.Nick} acumula {masDiamantes.Diamantes:N0} diamantes.");
        }

        if (estado.EnLinea)
        {
            lista.Add($"El servidor lleva {estado.UptimeBonito} sin reiniciarse.");
            lista.Add($"El mundo ocupa ya {estado.Mundo}.");
            // A ping of zero or less is not shown.
            if (estado.PingMs > 0) lista.Add($"Responde en {estado.PingMs:0} ms.");
        }

        _datos = lista;

        // Restart the rotation when the new list is shorter than the position reached.
        if (_indiceDato >= _datos.Count) _indiceDato = 0;

        // Si la flecha aún no tiene texto, se pone el primero ya
        if (string.IsNullOrEmpty(DatoCurioso.Text)) SiguienteDato();
    }

    private async void SiguienteDato()
    {
        try
        {
            // Keep a copy, because PrepararDatos may swap the list during the delay. The modulo
            // keeps the index in range even when the new list is shorter.
            List<string> lista = _datos;
            if (lista.Count == 0) return;

            DatoCurioso.Opacity = 0;
            await Task.Delay(350);
            DatoCurioso.Text = lista[_indiceDato % lista.Count];
            _indiceDato++;
            DatoCurioso.Opacity = 1;
        }
        catch (Exception)
        {
            // Una flecha que no arranca no merece tumbar el launcher
        }
    }

    #endregion

    #region Sesión de juego

    // ─── Sesión ─────────────────────────────────────────────────────────────
    private async Task EntrarConMicrosoftAsync()
    {
        // While busy, the button also doesn't sign out.
        if (_ocupado) return;

        // Si ya estás dentro, el botón cierra la sesión
        if (_sesion is not null)
        {
            await CerrarSesionAsync();
            return;
        }

        _ocupado = true;
        RefrescarBotones();
        Estado("Entra con tu cuenta de Microsoft en el navegador…");

        // The canceller only lives while waiting for the browser. The finally block disposes of it
        // and sets it to null, so anything that cancels has to expect null.
        _cortarLogin?.Dispose();
        _cortarLogin = new CancellationTokenSource();
        CapaEsperandoMicrosoft.IsVisible = true;

        try
        {
            // Se le pasa el cancelador para poder cortar la espera del navegador
            _sesion = await Microsoft.IniciarSesionAsync(_cortarLogin.Token);

            PintarSesion(_sesion, "Cuenta de Microsoft");
            Estado("Hola, " + _sesion.Nombre + ".");
            // This is inside the try, so if the statistics fail the error is shown, but the
            // session stays open.
            await ActualizarEstadisticasAsync();
        }
        catch (OperationCanceledException)
        {
            Estado("Has cancelado la entrada con Microsoft.");
        }
        catch (PermisoPendienteException pendiente)
        {
            Estado("Login de Microsoft aún no disponible.");
            await Avisar("Todavía no", pendiente.Message);
        }
        catch (AutenticacionException error)
        {
            Estado("No se pudo entrar con Microsoft.");
            await Avisar("No se pudo entrar", error.Message);
        }
        catch (Exception error)
        {
            Estado("No se pudo entrar con Microsoft.");
            await Avisar("No se pudo entrar", Explicar(error));
        }
        finally
        {
            CapaEsperandoMicrosoft.IsVisible = false;
            _cortarLogin?.Dispose();
            _cortarLogin = null;
            _ocupado = false;
            RefrescarBotones();
        }
    }

    /// <summary>
    /// Abre la sesión sola si ya se entró alguna vez. Solo se intenta cuando hay de verdad
    /// una cuenta guardada (<see cref="ProveedorMicrosoft.PuedeReanudar"/>).
    /// </summary>
    private async Task ReanudarSesionAsync()
    {
        if (!Microsoft.PuedeReanudar) return;

        try
        {
            Estado("Recuperando tu sesión…");
            // Null means there is no usable saved account; nothing is shown as an error.
            SesionMinecraft? sesion = await Microsoft.ReanudarAsync();
            if (sesion is null)
            {
                Estado("Todo listo para jugar.");
                return;
            }

            _sesion = sesion;
            PintarSesion(sesion, "Cuenta de Microsoft");
            Estado("Hola otra vez, " + sesion.Nombre + ".");
            await ActualizarEstadisticasAsync();
        }
        catch (Exception)
        {
            // Si no se puede recuperar, se entra a mano
        }
        finally
        {
            RefrescarBotones();
        }
    }

    private async Task CerrarSesionAsync()
    {
        Microsoft.CerrarSesion();
        _sesion = null;

        EtiquetaJugador.Text = "Sin sesión";
        EtiquetaTipoSesion.Text = "Entra para jugar";
        MenuSesion.IsVisible = false;
        FlechaSesion.IsVisible = false;
        BorrarSkin();

        Estado("Sesión cerrada.");
        RefrescarBotones();
        await Task.CompletedTask;
    }

    private void PintarSesion(SesionMinecraft sesion, string tipo)
    {
        EtiquetaJugador.Text = sesion.Nombre;
        EtiquetaTipoSesion.Text = tipo;

        MenuSesionNombre.Text = sesion.Nombre;
        MenuSesionTipo.Text = tipo;
        FlechaSesion.IsVisible = true;

        // Not awaited: PintarSkinAsync catches all its own errors, so the discarded task never
        // carries an exception.
        _ = PintarSkinAsync(sesion, tipo);
    }

    private async Task PintarSkinAsync(SesionMinecraft sesion, string tipo)
    {
        try
        {
            SkinNombre.Text = sesion.Nombre;
            SkinTipo.Text = sesion.EsNoPremium
                ? "Entrando sin cuenta original"
                : "Cuenta de Microsoft verificada";

            Bitmap? cabeza = await Cabezas.ObtenerAsync(sesion.Nombre, 128);
            // The download can finish after a sign-out or an account change, so the head is only
            // shown if the current session still has the same name.
            if (cabeza is not null && _sesion?.Nombre == sesion.Nombre)
            {
                CabezaSesion.Source = cabeza;
                CabezaSesion.IsVisible = true;
                IconoSinSkin.IsVisible = false;
            }

            (Bitmap textura, bool estrecho)? piel = await Cabezas.PielAsync(sesion.Nombre);
            // Same check as for the head: a late skin download must not land on a different or
            // closed session.
            if (piel is not null && _sesion?.Nombre == sesion.Nombre)
            {
                SkinCuerpo.Textura = piel.Value.textura;
                SkinCuerpo.Estrecho = piel.Value.estrecho;
                PanelSkin.IsVisible = true;
                ArrancarRelojSkin();
            }
        }
        catch (Exception)
        {
            // Si falla la descarga o el perfil no tiene skin, la letra de siempre sirve
        }
    }

    private void BorrarSkin()
    {
        CabezaSesion.Source = null;
        CabezaSesion.IsVisible = false;
        IconoSinSkin.IsVisible = true;
        SkinCuerpo.Textura = null;
        PanelSkin.IsVisible = false;
        _relojSkin?.Stop();
    }

    private void ArrancarRelojSkin()
    {
        // The timer is created once and reused, so the Tick handler is never subscribed twice.
        if (_relojSkin is not null)
        {
            _relojSkin.Start();
            return;
        }

        // 33 ms gives about 30 frames a second.
        _relojSkin = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _relojSkin.Tick += delegate { LatirSkin(); };
        _relojSkin.Start();
    }

    /// <summary>
    /// Busto entero girando y cabeza moviéndose todo el rato. Cada frame se mueve un pelín
    /// hacia el destino, así el que cambia el destino da igual que sea la suelta, el menú o
    /// el ratón, y no hay saltos aunque el ratón dé tirones.
    /// </summary>
    private void LatirSkin()
    {
        // The timer stops itself when the panel is hidden. ArrancarRelojSkin starts it again.
        if (!PanelSkin.IsVisible)
        {
            _relojSkin?.Stop();
            return;
        }

        // Sin foco, no se mueve
        if (!IsActive) return;

        // Mientras nadie lo toca, un vaivén suelto a los lados. En cuanto el ratón se mueve
        // o se abre el menú, manda el destino que marquen ellos.
        double giroObjetivo;
        double inclObjetivo;

        // For 90 ticks, about 3 s at 33 ms, the body follows the target set from outside. After
        // that the idle sway takes over. The counter only goes up here.
        if (_ratonQuieto < 90)
        {
            _ratonQuieto++;
            giroObjetivo = _giroObjetivo;
            inclObjetivo = _inclObjetivo;
        }
        else
        {
            // At 0.010 per tick a full sway takes about 628 ticks, roughly 21 s. The turn stays
            // within ±28 and the tilt within 2 to 10.
            _faseSuelta += 0.010;
            giroObjetivo = Math.Sin(_faseSuelta) * 28;
            inclObjetivo = 6 + Math.Sin(_faseSuelta * 0.53) * 4;
        }

        // Each tick closes 14% of the remaining gap to the target, so after 10 ticks about 78% of
        // a jump is covered (1 - 0.86^10 ≈ 0.78), which smooths out sudden target changes.
        _giroSkin += (giroObjetivo - _giroSkin) * 0.14;
        _inclSkin += (inclObjetivo - _inclSkin) * 0.14;

        // Andando, sin trote.
        _fasePaso += 0.085;

        SkinCuerpo.Giro = _giroSkin;
        SkinCuerpo.Inclinacion = _inclSkin;
        SkinCuerpo.Paso = Math.Sin(_fasePaso) * 9;
    }

    #endregion

    #region Jugar

    private async Task JugarAsync()
    {
        if (_manifiesto is null || _ocupado) return;

        _ocupado = true;
        RefrescarBotones();

        if (_sesion is null) await EntrarNoPremiumAsync();
        if (_sesion is null) { Refrescar(); return; }

        // El launcher se pone al día antes que nada. Si hay uno nuevo, se instala, se reinicia
        // y la copia nueva vuelve a jugar.
        switch (await ActualizarLauncherAntesDeJugarAsync())
        {
            case Puesta.Reiniciando: Refrescar(); return;
            case Puesta.NoSePudo:
                Estado("No se puede jugar hasta que el launcher se ponga al día. Pulsa JUGAR otra vez.");
                Refrescar();
                return;
        }

        Estado("Comprobando si hay pack nuevo…");
        // The manifest is reloaded even if one is already loaded, so the pack is compared against
        // the latest version.
        if (!await CargarManifiestoAsync() || _manifiesto is null)
        {
            Refrescar();
            return;
        }

        try
        {
            // ─── 1) El pack ──────────────────────────────────────────────
            string carpeta = CarpetaJuego;
            IOrigenPack origen = LocalizadorPack.Resolver();

            // Cada aviso pasa por el hilo de la interfaz: no se repinta más de una vez cada
            // 50 ms, salvo el aviso final.
            long ultimoPintado = 0;
            var progreso = new Progress<Avance>(a =>
            {
                long ahora = Environment.TickCount64;
                // The final notice, where Hechos equals Total, always gets painted, so the bar
                // ends full even if it arrives within 50 ms of the previous one.
                if (a.Hechos != a.Total && ahora - ultimoPintado < 50) return;
                ultimoPintado = ahora;
                EtiquetaEstado.Text = a.Texto;
                BarraProgreso.Value = a.Fraccion;
            });

            // This counts as an update only when a version was already installed and it differs.
            // On a first install it says "Instalando".
            bool actualizando = _ajustes.VersionInstalada is not null && _ajustes.VersionInstalada != _manifiesto.VersionPack;
            PintarVersion(actualizando ? "Actualizando a " + _manifiesto.VersionPack + "…" : "Instalando " + _manifiesto.VersionPack + "…");
            Estado(actualizando
                ? $"Actualizando el pack de la {_ajustes.VersionInstalada} a la {_manifiesto.VersionPack}…"
                : "Instalando el pack " + _manifiesto.VersionPack + "…");
            int cambiados = await new Sincronizador(origen, carpeta).SincronizarAsync(_manifiesto, progreso);

            // Captured before the saved version is overwritten further down.
            string? anterior = _ajustes.VersionInstalada;
            Estado(cambiados == 0
                ? "Ya estabas en la " + _manifiesto.VersionPack + ". Nada que descargar."
                : anterior is null
                    ? $"Pack {_manifiesto.VersionPack} instalado: {cambiados} ficheros."
                    : $"Actualizado a la {_manifiesto.VersionPack}: {cambiados} ficheros nuevos.");

            // Las correcciones a mano van al final, encima de lo que se acaba de bajar
            Correcciones.Aplicar(carpeta, _manifiesto.Correcciones);

            // The version is only recorded after the sync and the corrections succeed, so if
            // anything throws, the old version stays saved and the next JUGAR syncs again.
            _ajustes.VersionInstalada = _manifiesto.VersionPack;
            _ajustes.Guardar();
            PintarVersion(null);

            // ─── 2) Shaders ──────────────────────────────────────────────
            // Se migra lo que hubiera y se aplica lo elegido en los ajustes
            if (_manifiesto.Shaders is { } bloqueShaders)
            {
                var interruptor = new InterruptorShaders(carpeta, bloqueShaders);
                // Migrate first, then apply the settings on top of what was migrated.
                interruptor.Migrar();
                interruptor.Aplicar(_ajustes);
            }

            // ─── 3) Lanzar ───────────────────────────────────────────────
            Estado("Preparando Minecraft… la primera vez tarda: hay que descargar el juego, Java y NeoForge.");

            var lanzador = new LanzadorMinecraft(carpeta);
            // This event may arrive off the interface thread, so every notice is posted to it,
            // without the 50 ms throttle.
            lanzador.Progreso += (texto, fraccion) => Dispatcher.UIThread.Post(() =>
            {
                EtiquetaEstado.Text = texto;
                BarraProgreso.Value = fraccion;
            });

            var juego = await lanzador.PrepararAsync(_manifiesto.Minecraft, _manifiesto.Loader.Version, _sesion, _ajustes.MemoriaMiB);

            // Sin bordes ANTES de lanzarlo, no después: una ventana a pantalla completa exclusiva tapa todo lo que tenga encima
            if (_ajustes.VentanaSinBordes && OperatingSystem.IsWindows())
            {
                VentanaSinBordes.ExigirVentana(carpeta);
            }

            if (_ajustes.CerrarAlJugar)
            {
                Estado("Arrancando Minecraft…");
                Hide();
            }
            else
            {
                Estado("Jugando. Esta ventana se queda esperando a que cierres el juego.");
            }

            // Discord solo se entera de que juegas.
            DecirEnDiscordAsync("Jugando en EvsaVel", _sesion is { } ? "Como " + _sesion.Nombre : "mc.servidor.example", reiniciar: true);

            // The process callback is only passed when borderless mode applies. Otherwise it is
            // null.
            await LanzadorMinecraft.EsperarAsync(
                juego,
                _ajustes.VentanaSinBordes && OperatingSystem.IsWindows()
                    ? (proceso => _ = VentanaSinBordes.AplicarAsync(proceso, carpeta))
                    : null);


            DecirEnDiscordAsync("En el launcher", "Acaba de salir del servidor", reiniciar: true);

            // El juego puede reescribir sus shaders por debajo: lo que diga manda
            if (_manifiesto.Shaders is { } bloqueTrasJuego)
            {
                var interruptor = new InterruptorShaders(carpeta, bloqueTrasJuego);
                // Saved only when rereading changed something.
                if (interruptor.Releer(_ajustes)) _ajustes.Guardar();
            }

            // Con "cerrar al jugar" el launcher sale de verdad en vez de quedarse escondido.
            if (_ajustes.CerrarAlJugar)
            {
                // After Shutdown, the finally block still runs before returning.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime vida) vida.Shutdown();
                return;
            }

            PintarShaders(_manifiesto.Shaders);

            Estado("Sesión terminada.");
            BarraProgreso.Value = 0;
        }
        catch (Exception error)
        {
            // With CerrarAlJugar the window was hidden, so it is shown again to display the error.
            if (!IsVisible) Show();

            // The lock is released before the notice, so the buttons respond while it is open. The
            // finally block repeats this.
            _ocupado = false;
            RefrescarBotones();
            BarraProgreso.Value = 0;
            Estado("No se pudo lanzar el juego.");
            await Avisar("No se pudo lanzar", Explicar(error));
        }
        finally
        {
            _ocupado = false;
            RefrescarBotones();
        }
    }

    // ─── Actualizaciones ────────────────────────────────────────────────────
    private async Task RefrescarPackAsync()
    {
        if (_ocupado) return;
        BotonRefrescar.IsEnabled = false;

        // El refresco es de solo lectura: se mira si el manifiesto ha cambiado sin descargar
        // un solo fichero.
        string? instalada = _ajustes.VersionInstalada;

        try
        {
            Estado("Buscando cambios…");
            await CargarManifiestoAsync();
            // Returning here still re-enables the button through the finally block.
            if (_manifiesto is null) return;

            if (instalada is null)
            {
                Estado("Pack " + _manifiesto.VersionPack + " listo para instalar. Dale a JUGAR.");
                return;
            }

            if (instalada == _manifiesto.VersionPack)
            {
                Estado("Estás al día: versión " + instalada + ".");
                return;
            }

            Estado($"Hay versión nueva: {_manifiesto.VersionPack} (tienes la {instalada}). "
                   + "Dale a JUGAR y se actualiza solo.");
        }
        finally
        {
            BotonRefrescar.IsEnabled = true;
        }
    }

    /// <summary>
    /// El launcher se pone al día ANTES de arrancar la partida. Si hay uno nuevo -y solo si lo
    /// hay- se instala y se reinicia con el argumento de seguir jugando, y la copia nueva vuelve
    /// a entrar por aquí.
    /// </summary>
    private async Task<Puesta> ActualizarLauncherAntesDeJugarAsync()
    {
        // Sin instalador -ejecución directa desde la carpeta de build- no hay nada que aplicar: es siempre "al día"
        if (!_actualizador.EstaInstalado) return Puesta.AlDia;

        Estado("Comprobando si hay launcher nuevo…");
        try { _versionNueva = await _actualizador.BuscarAsync(); }
        catch (Exception) { return Puesta.AlDia; }   // Sin conexión no se paraliza el juego
        if (_versionNueva is null) return Puesta.AlDia;

        AvisoLauncher.IsVisible = true;
        TextoAvisoLauncher.Text = "Hace falta el launcher " + ComoV(_versionNueva) + " para jugar";
        Estado("Hace falta el launcher " + ComoV(_versionNueva) + ". Se instala y se reinicia solo…");
        // Reiniciando tells JugarAsync to stop, because the new copy is the one that carries on.
        return await DescargarYAplicarLauncherAsync(seguirJugando: true) ? Puesta.Reiniciando : Puesta.NoSePudo;
    }

    /// <summary>
    /// Tras reiniciar por una actualización del launcher: si se arrancó para seguir jugando,
    /// espera a que terminen la carga y la reanudación de la sesión y sigue jugando.
    /// </summary>
    private async Task SeguirTrasActualizarAsync(Task cargando, Task reanudando)
    {
        // Only the copy started after an update with seguirJugando carries this argument.
        if (!Environment.GetCommandLineArgs().Contains(ArgumentoJugar)) return;

        // If loading or resuming failed, play doesn't continue on its own.
        try { await Task.WhenAll(cargando, reanudando); } catch (Exception) { return; }
        if (_manifiesto is null || _sesion is null) return;

        Estado("Launcher actualizado. Sigo con el pack…");
        await JugarAsync();
    }

    /// <summary>
    /// Se busca si hay una versión nueva del launcher y, si la hay, se avisa.
    /// </summary>
    private async Task BuscarVersionDelLauncherAsync()
    {
        // Unlike the check before playing, errors here reach whoever called this.
        _versionNueva = await _actualizador.BuscarAsync();
        if (_versionNueva is null) return;

        AvisoLauncher.IsVisible = true;
        TextoAvisoLauncher.Text = "Hace falta el launcher " + ComoV(_versionNueva) + " para jugar";
        RefrescarBotones();
    }

    private async Task<bool> ActualizarLauncherAsync()
    {
        if (_versionNueva is null || _ocupado) return false;

        _ocupado = true;
        RefrescarBotones();

        bool arrancando = await DescargarYAplicarLauncherAsync(seguirJugando: false);

        // Si no se reinicia, se suelta el bloqueo para que los botones vuelvan a responder
        if (!arrancando)
        {
            _ocupado = false;
            RefrescarBotones();
        }

        return arrancando;
    }

    /// <summary>
    /// Descarga el launcher nuevo y lo aplica reiniciando. Devuelve si la actualización se puso
    /// en marcha; si no se hizo nada -o falló-, es quien llame el que decide si sigue jugando o no.
    /// </summary>
    private async Task<bool> DescargarYAplicarLauncherAsync(bool seguirJugando)
    {
        if (_versionNueva is null) return false;
        // Only re-enabled if it fails. If it succeeds, the launcher restarts.
        BotonActualizarLauncher.IsEnabled = false;

        try
        {
            Estado("Descargando el launcher " + ComoV(_versionNueva) + "…");

            var progreso = new Progress<int>(p => Dispatcher.UIThread.Post(() =>
            {
                // The percentage goes from 0 to 100 and the bar from 0 to 1: 45 becomes 0.45.
                BarraProgreso.Value = p / 100.0;
                EtiquetaEstado.Text = $"Descargando el launcher… {p} %";
            }));

            // Con el argumento de jugar, al reiniciar se sigue jugando
            await _actualizador.AplicarYReiniciarAsync(progreso, seguirJugando ? [ArgumentoJugar] : null);
            // True once the update has started, not when the restart finishes.
            return true;
        }
        catch (Exception error)
        {
            BotonActualizarLauncher.IsEnabled = true;
            BarraProgreso.Value = 0;
            Estado("No se pudo actualizar el launcher.");
            await Avisar("No se pudo actualizar el launcher", Explicar(error));
            return false;
        }
    }

    #endregion
}
