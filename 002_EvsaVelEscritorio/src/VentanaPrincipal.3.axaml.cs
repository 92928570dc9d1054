using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EvsaVel.Nucleo.Juego;
using EvsaVel.Nucleo.Modelos;
using EvsaVel.Nucleo.Nube;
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

    /// <summary>
    /// Maps a share of a.total to 0..1 along the slider; e.g. total 16, fraction 0.5, Minimum 2,
    /// maximo 10 gives (8-2)/8 = 0.75.
    /// </summary>
    private double FraccionAPosicion(double fraccion, ref AplicarAviso a)
        => Math.Clamp((a.total * fraccion - DeslizadorMemoria.Minimum) /
                      (a.maximo - DeslizadorMemoria.Minimum), 0, 1);

    private void PararadaColor(string hex, double desde, double hasta, ref AplicarAviso a)
    {
        var color = Color.Parse(hex);
        // Two stops of one colour give a solid band from desde to hasta, not a blend.
        a.pincel.GradientStops.Add(new GradientStop(color, desde));
        a.pincel.GradientStops.Add(new GradientStop(color, hasta));
    }

    private void DesbloqueaRefresco()
    {
        _ocupado = false;
        RefrescarBotones();
    }
}
