using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EvsaVel.Nucleo;
using EvsaVel.Nucleo.Ajustes;
using EvsaVel.Nucleo.Modelo;
using EvsaVel.Nucleo.Presencia;
using EvsaVel.Nucleo.Servidor;
using Velopack;

namespace EvsaVel.Escritorio
{
    /// <summary>
    /// La ventana del lanzador, con Avalonia.
    /// </summary>
    public partial class VentanaPrincipal : Window
    {
        // ================================================================ SERVIDOR Y TÚ

        /// <summary>
        /// Lo que se ve en el Jugar sin entrar ni instalar el juego: si el servidor va,
        /// quién hay, cómo va de fuerte y los totales.
        /// </summary>
        private async Task ActualizarServidorAsync()
        {
            var estado = await _web.EstadoAsync();

            // A null reply and a reply with Ok false are both treated as no connection. It returns
            // before _ultimoEstado is overwritten, so the last good state is kept.
            if (estado == null || !estado.Ok)
            {
                // Sin conexión se dice, no se finge un error ni se dejan los números de antes.
                PuntoEstado.Fill = Brushes.Gray;
                EtiquetaEstadoServidor.Text = "Sin conexión con la web";
                // Clears both the coloured pieces and the plain text, whichever way the MOTD was
                // painted last.
                EtiquetaMotd.Inlines?.Clear();
                EtiquetaMotd.Text = "";
                // Resetting this makes the next successful call repaint the MOTD, even if it is
                // the same text as before.
                _motdPintado = null;
                EtiquetaConectados.Text = "—";
                EtiquetaNadie.IsVisible = false;
                ListaJugadores.ItemsSource = null;
                DatoEncendido.Text = DatoPing.Text = DatoMundo.Text = DatoModo.Text = "—";
                return;
            }

            _ultimoEstado = estado;

            var verde = Color.Parse("#4ECB71");
            var rojo = Color.Parse("#E5534B");
            PuntoEstado.Fill = new SolidColorBrush(estado.EnLinea ? verde : rojo);
            EtiquetaEstadoServidor.Text = estado.EnLinea ? "Servidor en línea" : "Servidor caído";
            PintarMotd(estado);

            // Quién está conectado.
            EtiquetaConectados.Text = $"{estado.Jugadores.Online} / {estado.Jugadores.Max}";

            var conectados = estado.Jugadores.Lista
                .Select(n => new FilaJugador(n))
                .ToList();

            // Every head is fetched before the list is shown, so rows appear with their faces
            // already set. The slowest fetch holds back the whole list.
            await Task.WhenAll(conectados.Select(async f => f.Cabeza = await Cabezas.ObtenerAsync(f.Nick, 64)));

            ListaJugadores.ItemsSource = conectados;
            // "Nadie" shows only when the list is truly empty, not while the heads are loading.
            EtiquetaNadie.IsVisible = estado.Jugadores.Lista.Count == 0;

            // CPU y RAM, con barrita. Si uno de los dos va al máximo alguien note el lag,
            // así que la barra cambia de color y el texto dice qué pasa, sin tecnicismos.
            EtiquetaCpu.Text = $"{estado.Cpu:0.#} %";
            // The bar is clamped to 0–100, but the label above shows the raw value. So a reading
            // of 130 % fills the bar and still prints 130.
            BarraCpu.Value = Math.Clamp(estado.Cpu, 0, 100);
            BarraCpu.Foreground = ColorCarga(estado.Cpu);

            EtiquetaRam.Text = $"{estado.RamPct:0} %";
            BarraRam.Value = Math.Clamp(estado.RamPct, 0, 100);
            BarraRam.Foreground = ColorCarga(estado.RamPct);

            // The load text follows whichever of CPU or RAM is higher. For example, CPU 45 and RAM
            // 85 gives 85, which reads "va justo" even though the CPU is idle.
            var carga = Math.Max(estado.Cpu, estado.RamPct);
            EtiquetaCarga.Text =
                carga < 60 ? "El servidor va sobrado." :
                carga < 80 ? "El servidor va bien, sin apuros." :
                carga < 90 ? "El servidor va justo." :
                             "El servidor va apretado. Puede notarse.";

            DatoEncendido.Text = estado.EnLinea ? estado.UptimeBonito : "apagado";
            DatoPing.Text = estado.EnLinea ? $"{estado.PingMs:0} ms" : "—";
            DatoMundo.Text = string.IsNullOrEmpty(estado.Mundo) ? "—" : estado.Mundo;
            // SoloPremium can be null: true, false or unknown, with unknown shown as a dash.
            DatoModo.Text = estado.SoloPremium switch
            {
                true => "Solo cuentas originales",
                false => "También sin cuenta",
                _ => "—",
            };

            // Without a manifest the version label keeps whatever it showed before.
            if (_manifiesto != null)
                EtiquetaVersionServidor.Text = $"Minecraft {_manifiesto.Minecraft} · NeoForge {_manifiesto.Loader.Version}";

            await ActualizarEstadisticasAsync();
        }

        /// <summary>
        /// Los totales de la web sobre <b>tu</b> partida: cuánto llevas tú.
        /// Si la API no responde se queda el aviso de abajo, que no pasa nada por no
        /// tener tus números.
        /// </summary>
        /// <remarks>
        /// Si todavía no has jugado, la tabla no sale vacía: saca el podio entre todos,
        /// y así ves desde el primer minuto que esto tiene un ranking y quién manda en él.
        /// En cuanto apareces tú, el panel se cambia por tus números.
        /// </remarks>
        private async Task ActualizarEstadisticasAsync()
        {
            var top = await _web.TopAsync();
            var nick = _sesion?.Nombre;

            if (_ultimoEstado != null)
                PrepararDatos(_ultimoEstado, top);

            // Nick matching ignores case. With no session, a blank name or no top list, this falls
            // through to the podium.
            var detalle = top == null || string.IsNullOrWhiteSpace(nick)
                ? null
                : top.FirstOrDefault(j => string.Equals(j.Nick, nick, StringComparison.OrdinalIgnoreCase));

            if (detalle == null)
            {
                PanelEstadisticas.IsVisible = false;
                // The podium panel hides when the list is null or empty. podio is then null or
                // empty, and the list gets no rows.
                PanelTop.IsVisible = top != null && top.Count > 0;
                EtiquetaSinDatos.IsVisible = true;

                // Las tres medallas de siempre, aunque los números sean otros.
                string[] medallas = { "#E8B84B", "#C9D2DC", "#CD8B52" };

                // Take(3) keeps the index at 0, 1 or 2, so medallas[i] stays inside the three
                // colours. With one or two players the podium just has fewer rows.
                var podio = top?
                    .OrderByDescending(j => j.Horas)
                    .Take(3)
                    .Select((j, i) => new FilaTop((i + 1).ToString(), j.Nick, $"{j.Horas:0.#} h", medallas[i]))
                    .ToList();

                // Y la cara de cada uno, en paralelo.
                if (podio != null)
                    await Task.WhenAll(podio.Select(async f => f.Cabeza = await Cabezas.ObtenerAsync(f.Nick, 64)));

                ListaTop.ItemsSource = podio;
                return;
            }

            PanelTop.IsVisible = false;
            EtiquetaSinDatos.IsVisible = false;

            EstHoras.Text = $"{detalle.Horas:0.#} h";
            EstKm.Text = $"{detalle.Km:0.#} km";
            EstMinados.Text = $"{detalle.Minados:N0}";
            EstDiamantes.Text = $"{detalle.Diamantes:N0}";
            EstMuertes.Text = $"{detalle.Muertes:N0}";
            EstCofres.Text = $"{detalle.Cofres:N0}";
            PanelEstadisticas.IsVisible = true;
        }

        /// <summary>Un jugador conectado: sus números públicos, en un aviso.</summary>
        private async void FilaJugadorPulsada(object? sender, PointerPressedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not FilaJugador fila) return;
            var est = await _web.EstadisticasAsync(fila.Nick);
            await Avisar(fila.Nick, est is null
                ? $"{fila.Nick} todavía no sale en las estadísticas."
                : $"{est.Horas:0.#} h jugadas · {est.Km:0.#} km andados\n" +
                  $"{est.Minados:N0} bloques picados · {est.Diamantes:N0} diamantes · {est.Cofres:N0} cofres\n" +
                  $"{est.Muertes:N0} muertes · {est.Asesinatos:N0} asesinatos");
        }

        private void Estado(string texto) => EtiquetaEstado.Text = texto;

        // ================================================================ TUS COSAS

        /// <summary>
        /// Traduce un error a lo que le pasa al jugador, no a lo que le pasa al programa.
        ///
        /// «HttpRequestException: No such host is known.» no le dice nada a nadie: sin
        /// pack no hay juego, así que hay que explicar qué hacer.
        /// </summary>
        private static string Explicar(Exception e) => e switch
        {
            HttpRequestException =>
                "No hay conexion con el servidor de descargas.\n\n" +
                "Comprueba tu internet y vuelve a intentarlo.",

            UnauthorizedAccessException =>
                "Windows no deja escribir en la carpeta del juego.\n\n" +
                "Prueba a elegir otra carpeta desde Ajustes.",

            IOException { HResult: unchecked((int)0x80070027) or unchecked((int)0x80070070) } =>
                "No queda espacio en el disco.\n\n" +
                "El pack y el juego ocupan unos 2 GB.",

            InvalidDataException =>
                "Un fichero descargado no cuadra con lo que deberia ser, asi que no se ha " +
                "instalado.\n\n" + "Vuelve a darle a JUGAR: se descargara otra vez.",

            _ => e.Message,
        };

        /// <summary>Lo que pesa ahora mismo la carpeta del juego.</summary>
        private void MedirCarpeta()
        {
            try
            {
                if (!Directory.Exists(CarpetaJuego))
                {
                    EtiquetaTamano.Text = "Todavia no hay nada instalado.";
                    return;
                }

                // Walks every file under the folder. A locked or unreadable entry throws, and the
                // catch below blanks the label instead of showing a partial size.
                long bytes = new DirectoryInfo(CarpetaJuego)
                    .EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f => f.Length);

                // Bytes go to MB by dividing by 1024 twice. For example, 2 147 483 648 bytes shows
                // as 2,048 MB.
                EtiquetaTamano.Text = $"Ocupado ahora mismo: {bytes / 1024.0 / 1024.0:N0} MB";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                EtiquetaTamano.Text = "";
            }
        }

        private async Task CambiarCarpetaAsync()
        {
            var carpetas = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "¿Dónde quieres instalar EvsaVel?",
                AllowMultiple = false,
            });

            // Cancelling gives an empty list. A folder with no local path gives null. Both end
            // here without touching the settings.
            var carpeta = carpetas.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(carpeta)) return;

            var anterior = CarpetaJuego;
            // The setting is saved and the installed version cleared even when the same folder is
            // picked again. Only the notice below is skipped in that case.
            _ajustes.CarpetaJuego = carpeta;

            // Con la carpeta nueva hay que instalar otra vez: lo de antes quedó en la vieja.
            _ajustes.VersionInstalada = null;
            _ajustes.Guardar();

            CampoCarpeta.Text = carpeta;
            PintarVersion(null);

            // The comparison ignores case, so "C:\Juego" and "c:\juego" count as the same folder
            // and no notice is shown.
            if (string.Equals(anterior, carpeta, StringComparison.OrdinalIgnoreCase)) return;

            // Un cambio de carpeta no mueve nada, y hay que decirlo bien clarito: el jugador
            // da por hecho que sus partidas le han seguido, y si no, cree que el launcher se las ha borrado.
            await Avisar("Carpeta cambiada",
                $"A partir de ahora se instala todo en:\n{carpeta}\n\n" +
                $"Tus mundos y tus mapas NO se han movido: siguen en\n{anterior}\n\n" +
                "Nada se ha borrado. Si los quieres en la carpeta nueva, copia a mano las " +
                "carpetas saves/ y xaero/.");
        }

        /// <summary>
        /// Pinta el MOTD con sus colores si la web lo da así.
        /// Si no, el texto plano.
        /// </summary>
        private void PintarMotd(EstadoServidor estado)
        {
            var texto = !string.IsNullOrEmpty(estado.MotdMc) ? estado.MotdMc : estado.Motd;
            // Repaints only when the chosen text changes. The disconnected branch sets
            // _motdPintado to null, so the first good reply after it always repaints.
            if (texto == _motdPintado) return;
            _motdPintado = texto;

            EtiquetaMotd.Inlines?.Clear();

            if (!string.IsNullOrEmpty(estado.MotdMc))
            {
                // Inlines may be null on a fresh control, so it is created before adding the
                // coloured pieces.
                EtiquetaMotd.Inlines ??= new InlineCollection();
                foreach (var trozo in TextoMinecraft.Trozos(estado.MotdMc))
                    EtiquetaMotd.Inlines.Add(trozo);
            }
            else
            {
                // The plain-text path. Inlines were already cleared above so old coloured pieces
                // don't stay next to it.
                EtiquetaMotd.Text = estado.Motd;
            }
        }

        // ================================================================ DISCORD

        /// <summary>
        /// Enciende el Rich Presence usando el app_id que venga en el manifiesto.
        /// </summary>
        private void ArrancarDiscord()
        {
            // Only one presence instance ever exists. Later calls do nothing once it has been
            // created.
            if (_discord != null) return;

            var discord = _manifiesto?.Discord;
            // AppId has to be non-null and non-empty, or presence stays off.
            if (discord?.AppId is not { Length: > 0 }) return;

            _discord = new PresenciaDiscord(discord.AppId);

            // Not awaited. DecirEnDiscordAsync catches its own exceptions, so nothing surfaces
            // from this discarded task.
            _ = DecirEnDiscordAsync("En el launcher", "Preparando EvsaVel", reiniciar: true);
        }

        private async Task DecirEnDiscordAsync(
            string titulo, string detalle, bool reiniciar = false)
        {
            // Works on a local copy, so the Encendida check and the call below use the same
            // object.
            var discord = _discord;
            if (discord is not { Encendida: true }) return;

            try
            {
                var discordNick = _sesion?.Nombre;
                await discord.PonerAsync(
                    titulo,
                    detalle,
                    _manifiesto?.Discord?.Icono ?? "https://launcher.example/assets/img/logo-512.png",
                    discordNick is { Length: > 0 }
                        ? $"https://mc-heads.net/avatar/{Uri.EscapeDataString(discordNick)}/64"
                        : null,
                    discordNick,
                    reiniciar);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Muestra qué hay instalado y cuánto pesa cada pieza, para decidir antes.
        /// Las que no están salen grises y con «no está»: así se ve de un vistazo qué es
        /// de verdad tuyo y qué no existía.
        /// </summary>
        private void AbrirDesinstalar()
        {
            ListaDesinstalar.Children.Clear();

            var piezas = Desinstalador.Inventario(CarpetaJuego);
            long total = 0;

            foreach (var p in piezas)
            {
                total += p.Bytes;

                var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

                var textos = new StackPanel { Spacing = 2 };
                textos.Children.Add(new TextBlock
                {
                    Text = p.Nombre,
                    Foreground = Brush.Parse(p.Existe ? "#EDF1F7" : "#5A6675"),
                    FontSize = 14,
                });
                textos.Children.Add(new TextBlock
                {
                    Text = p.Ruta,
                    Foreground = Brush.Parse("#5A6675"),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                });
                Grid.SetColumn(textos, 0);
                fila.Children.Add(textos);

                var peso = new TextBlock
                {
                    Text = p.Existe ? Desinstalador.Tamano(p.Bytes) : "no está",
                    Foreground = Brush.Parse(p.Existe ? "#E8B84B" : "#5A6675"),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(14, 0, 0, 0),
                };
                Grid.SetColumn(peso, 1);
                fila.Children.Add(peso);

                ListaDesinstalar.Children.Add(fila);
            }

            AvisoDesinstalar.Text = "Se liberan " + Desinstalador.Tamano(total) +
                ". Cuando empiece no se puede parar, y el launcher se cerrará solo al terminar.";

            // The rescue option comes back checked every time the panel opens, whatever was chosen
            // last time.
            RescatarMundos.IsChecked = true;
            CapaDesinstalar.IsVisible = true;
        }

        /// <summary>
        /// Lo pesado se hace en otro hilo: copiar unos mundos con Civics y mapas de Xaero
        /// puede tardar y la ventana no debe quedarse congelada.
        /// </summary>
        private async Task DesinstalarAsync()
        {
            BotonConfirmarDesinstalar.IsEnabled = false;
            BotonCancelarDesinstalar.IsEnabled = false;

            // The timers are stopped before the folder starts to disappear.
            _reloj?.Stop();
            _relojDatos?.Stop();
            _relojSkin?.Stop();

            string carpeta = CarpetaJuego;
            // The folder and the checkbox are read here on the UI thread, because the Task.Run
            // below only sees these locals.
            bool rescatar = RescatarMundos.IsChecked == true;

            string? rescate = null;
            List<string> lineas;

            try
            {
                AvisoDesinstalar.Text = rescatar
                    ? "Copiando tus mundos y capturas al Escritorio…"
                    : "Borrando…";

                (rescate, lineas) = await Task.Run(() => (
                    rescatar ? Desinstalador.RescatarLoDelJugador(carpeta) : null,
                    Desinstalador.BorrarLosDatos(carpeta)));
            }
            catch (Exception e)
            {
                // Only Cancel is re-enabled. Confirm stays disabled, so the same attempt can't be
                // started again from this panel.
                AvisoDesinstalar.Text = "No se ha podido terminar: " + e.Message;
                BotonCancelarDesinstalar.IsEnabled = true;
                return;
            }

            // Only the rescue folder's name is shown, not the full path. The text already says it
            // is on the Desktop.
            AvisoDesinstalar.Text = rescate == null
                ? string.Join(" · ", lineas)
                : $"Tus cosas están en «{Path.GetFileName(rescate)}», en el Escritorio. " +
                  string.Join(" · ", lineas);

            // If the program's uninstaller can't be launched, the window stays open with the
            // summary shown and Cancel usable.
            if (!Desinstalador.LanzarDesinstaladorDelPrograma())
            {
                AvisoDesinstalar.Text += "  ·  Esta copia no está instalada, así que el " +
                                         "programa hay que borrarlo a mano.";
                BotonCancelarDesinstalar.IsEnabled = true;
                return;
            }

            // Un respiro para que se vea el resumen, y fuera.
            await Task.Delay(1200);

            // Exit code 0 only after the program's uninstaller has been launched.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime vida)
                vida.Shutdown(0);
        }

        protected override void OnClosed(EventArgs e)
        {
            _reloj?.Stop();
            _relojDatos?.Stop();
            _relojSkin?.Stop();

            // IAsyncDisposable, y el cierre no espera a nada: lo llamo como está y que el
            // recurso se apañe.
            _discord?.DisposeAsync();

            base.OnClosed(e);
        }

        // ================================================================ ESTADO

        private void RefrescarBotones()
        {
            // JUGAR needs the manifest loaded as well as nothing else in progress.
            BotonJugar.IsEnabled = !_ocupado && _manifiesto != null;
            BotonJugar.Content = "JUGAR";

            // Solo hace falta iniciar sesión.
            FilaEntrar.IsVisible = _sesion == null;
            BotonEntrar.IsEnabled = !_ocupado;
            BotonRefrescar.IsEnabled = !_ocupado;
            BotonNoPremium.IsEnabled = !_ocupado;
            SelectorPerfil.IsEnabled = !_ocupado;
        }

        private async Task Avisar(string titulo, string mensaje)
        {
            var ventana = new Window
            {
                Title = titulo,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new StackPanel
                {
                    Margin = new Thickness(22),
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap },
                    },
                },
            };

            await ventana.ShowDialog(this);
        }
    }
}
