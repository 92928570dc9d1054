using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EvsaVel.Nucleo.Juego;
using EvsaVel.Nucleo.Modelo;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace EvsaVel.Escritorio;

public partial class VentanaPrincipal : Window
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private void Refrescar()
    {
        _ocupado = false;
        RefrescarBotones();
    }
}
