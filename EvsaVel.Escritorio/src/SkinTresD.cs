/*
 * Draws a blocky figure from a skin texture as textured boxes, using an orthographic projection.
 * Render picks the base and overlay box tables, and Acumular turns each box into its eight corners
 * and applies the walking swing around the box's pivot. It then drops faces turned away from the
 * viewer and records each remaining face with its average depth, texture rectangle and shading.
 * Render sorts these faces far to near and paints them in that order, each as a texture rectangle
 * mapped onto a parallelogram by an affine transform. The face, vertex and corner buffers are
 * instance fields reused by every Render, so faces are rebuilt on each frame.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

namespace EvsaVel.Escritorio;

/// <summary>
/// Figura 3D del muñeco a partir de su textura de piel.
/// Se puede girar (<see cref="Giro"/>) e inclinar, y balancea brazos y piernas según el paso de la caminata.
/// </summary>
public sealed class SkinTresD : Control
{
    public static readonly StyledProperty<Bitmap?> TexturaProperty = AvaloniaProperty.Register<SkinTresD, Bitmap?>(nameof(Textura));
    public static readonly StyledProperty<double> GiroProperty = AvaloniaProperty.Register<SkinTresD, double>(nameof(Giro));
    public static readonly StyledProperty<double> InclinacionProperty = AvaloniaProperty.Register<SkinTresD, double>(nameof(Inclinacion));
    /// <summary>
    /// Swing angle in degrees. Each limb box multiplies it by its own sign, so opposite limbs move
    /// in opposite directions.
    /// </summary>
    public static readonly StyledProperty<double> PasoProperty = AvaloniaProperty.Register<SkinTresD, double>(nameof(Paso));
    /// <summary>
    /// When true, arms are 3 units wide instead of 4; both table pairs are built once and Render
    /// only chooses between them.
    /// </summary>
    public static readonly StyledProperty<bool> EstrechoProperty = AvaloniaProperty.Register<SkinTresD, bool>(nameof(Estrecho));

    /// <summary>
    /// Holds 72 faces, enough for six faces of each of up to twelve boxes (six base plus six
    /// overlay); only the first _cuantas entries are valid in a frame.
    /// </summary>
    private readonly Cara[] _caras = new Cara[72];
    /// <summary>
    /// Corners of the box being processed, written and read back within a single Acumular call.
    /// </summary>
    private readonly (double, double, double)[] _vertices = new (double, double, double)[8];
    private readonly Point[] _esquinas = new Point[4];

    // Cubito del modelo: tamaño, centro, posición en la rejilla de la piel y el pivote y signo del balanceo de la caminata.
    private readonly record struct Caja(
        double Ancho, double Alto, double Fondo, double X, double Y, double Z, int U, int V, double PivoteY = double.NaN, int SignoBalanceo = 0);

    /// <summary>
    /// Built once per arm width; Acumular never changes a Caja, so all instances share these
    /// arrays.
    /// </summary>
    private static readonly Caja[] CuerpoAncho = Cuerpo(4);
    private static readonly Caja[] CuerpoEstrecho = Cuerpo(3);
    private static readonly Caja[] EncimaAncho = Encima(4);
    private static readonly Caja[] EncimaEstrecho = Encima(3);

    /// <summary>
    /// Face shading: the bottom is darkest, then the back, then the sides, then the front; top
    /// faces get none.
    /// </summary>
    private static readonly IImmutableSolidColorBrush SombraAbajo = new ImmutableSolidColorBrush(Colors.Black, 0.38);
    private static readonly IImmutableSolidColorBrush SombraLado = new ImmutableSolidColorBrush(Colors.Black, 0.20);
    private static readonly IImmutableSolidColorBrush SombraFrente = new ImmutableSolidColorBrush(Colors.Black, 0.07);
    private static readonly IImmutableSolidColorBrush SombraDetras = new ImmutableSolidColorBrush(Colors.Black, 0.30);

    /// <summary>
    /// Number of faces collected for the current frame; Render resets it to zero before collecting.
    /// </summary>
    private int _cuantas;
    /// <summary>
    /// Ascending depth puts far faces first, so nearer faces are painted over them.
    /// </summary>
    private static readonly IComparer<Cara> PorProfundidad = Comparer<Cara>.Create((a, b) => a.Z.CompareTo(b.Z));

    // Las seis caras de cada caja: índices de sus esquinas, eje y signo de su normal.
    private static readonly (int[], int, int)[] Caras =
    [
        ([0, 1, 5, 4], 2, +1),
        ([2, 3, 7, 6], 2, -1),
        ([3, 2, 1, 0], 1, +1),
        ([7, 6, 5, 4], 1, -1),
        ([1, 2, 6, 5], 0, +1),
        ([3, 0, 4, 7], 0, -1)
    ];

    /// <summary>
    /// Any of these properties changing triggers a redraw.
    /// </summary>
    static SkinTresD()
        => AffectsRender<SkinTresD>(TexturaProperty, GiroProperty, InclinacionProperty, PasoProperty, EstrechoProperty);

    public Bitmap? Textura
    {
        get => GetValue(TexturaProperty);
        set => SetValue(TexturaProperty, value);
    }

    /// <summary>Giro alrededor del eje vertical (grados).</summary>
    public double Giro
    {
        get => GetValue(GiroProperty);
        set => SetValue(GiroProperty, value);
    }

    public double Inclinacion
    {
        get => GetValue(InclinacionProperty);
        set => SetValue(InclinacionProperty, value);
    }

    public double Paso
    {
        get => GetValue(PasoProperty);
        set => SetValue(PasoProperty, value);
    }

    public bool Estrecho
    {
        get => GetValue(EstrechoProperty);
        set => SetValue(EstrechoProperty, value);
    }

    /// <summary>
    /// Y runs from the feet (0) upward. Head spans 24..32, torso 12..24, legs 0..12. Arms pivot at
    /// the shoulder (24) and legs at the hip (12). Arm centre is -4 - brazo/2, so the arm's inner
    /// side touches the torso edge at ±4; with brazo 3 the left arm spans -7..-4.
    /// </summary>
    private static Caja[] Cuerpo(double brazo) =>
    [
        new(8, 8, 8, 0, 28, 0, 0, 0),
        new(8, 12, 4, 0, 18, 0, 16, 16),
        new(brazo, 12, 4, -4 - brazo / 2, 18, 0, 40, 16, 24, +1),
        new(brazo, 12, 4, 4 + brazo / 2, 18, 0, 32, 48, 24, -1),
        new(4, 12, 4, -2, 6, 0, 0, 16, 12, -1),
        new(4, 12, 4, 2, 6, 0, 16, 48, 12, +1)
    ];

    /// <summary>
    /// Same shapes as Cuerpo, but the texture offsets point to the overlay layer; Render draws
    /// these boxes 0.25 larger on each side.
    /// </summary>
    private static Caja[] Encima(double brazo) =>
    [
        new(8, 8, 8, 0, 28, 0, 32, 0),
        new(8, 12, 4, 0, 18, 0, 16, 32),
        new(brazo, 12, 4, -4 - brazo / 2, 18, 0, 40, 32, 24, +1),
        new(brazo, 12, 4, 4 + brazo / 2, 18, 0, 48, 48, 24, -1),
        new(4, 12, 4, -2, 6, 0, 0, 32, 12, -1),
        new(4, 12, 4, 2, 6, 0, 0, 48, 12, +1)
    ];

    public override void Render(DrawingContext ctx)
    {
        var textura = Textura;
        if (textura is null)
            return;
        var ancho = Bounds.Width;
        var alto = Bounds.Height;
        if (ancho <= 0 || alto <= 0)
            return;

        // La figura mide 32 de alto y su altura 16 queda en el centro del control.
        var escala = alto / 40;
        var centro = new Point(ancho / 2, alto / 2);
        // A 64×32 texture gives 32 <= 32, so it counts as old; a 64×64 texture gives 64 > 32, so
        // it does not.
        bool texturaAntigua = textura.PixelSize.Height <= textura.PixelSize.Width / 2;

        var cuerpo = Estrecho ? CuerpoEstrecho : CuerpoAncho;
        var encima = Estrecho ? EncimaEstrecho : EncimaAncho;
        double paso = Paso;
        double cosG = Math.Cos(Giro * Math.PI / 180), senG = Math.Sin(Giro * Math.PI / 180);
        double cosI = Math.Cos(Inclinacion * Math.PI / 180), senI = Math.Sin(Inclinacion * Math.PI / 180);

        _cuantas = 0;
        foreach (var pieza in cuerpo)
            Acumular(pieza, 0, paso, escala, centro, cosG, senG, cosI, senI, texturaAntigua);
        // Old textures only get the head overlay, the first entry.
        foreach (var e in encima[..(texturaAntigua ? 1 : encima.Length)])
            Acumular(e, 0.25, paso, escala, centro, cosG, senG, cosI, senI, texturaAntigua);
        Array.Sort(_caras, 0, _cuantas, PorProfundidad);

        // Interpolation None keeps texture pixels as sharp squares when scaled up.
        using var opciones = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None, EdgeMode = EdgeMode.Antialias });
        for (int i = 0; i < _cuantas; i++)
        {
            ref var cara = ref _caras[i];
            using var m = ctx.PushTransform(cara.M);
            // Source and destination are the same texture rectangle; the pushed matrix maps it
            // onto the face's on-screen parallelogram.
            ctx.DrawImage(textura, cara.Origen, cara.Origen);
            // Drawn under the same transform, so the translucent fill covers exactly the face just
            // painted.
            if (cara.Sombra is { } s)
                ctx.FillRectangle(s, cara.Origen);
        }
    }

    private void Acumular(Caja caja, double expandir, double paso, double escala, Point centro, double cosG, double senG, double cosI, double senI, bool esAntigua)
    {
        // La expansión y el balanceo de la caminata se aplican en cada cuadro: las cajas son compartidas.
        double mx = caja.Ancho / 2 + expandir, my = caja.Alto / 2 + expandir, mz = caja.Fondo / 2 + expandir;
        // Example: Paso 30 turns the left arm (sign +1) by +30° and the left leg (sign -1) by
        // -30°.
        double balanceo = caja.SignoBalanceo * paso;
        // Boxes without a pivot (head, torso) or with zero swing keep cosB 1 and senB 0, so the
        // rotation is skipped.
        bool pivoteo = balanceo != 0 && !double.IsNaN(caja.PivoteY);
        double senB = pivoteo ? Math.Sin(balanceo * Math.PI / 180) : 0, cosB = pivoteo ? Math.Cos(balanceo * Math.PI / 180) : 1;
        for (int i = 0; i < 8; i++)
        {
            // Corners 0-3 are the top (y+) and 4-7 the bottom; x is positive for 1, 2, 5, 6 and z
            // for 0, 1, 4, 5. The Caras table depends on this numbering.
            double x = (i == 1 || i == 2 || i == 5 || i == 6 ? 1 : -1) * mx;
            double y = (i < 4 ? 1 : -1) * my;
            double z = (i == 0 || i == 1 || i == 4 || i == 5 ? 1 : -1) * mz;
            if (pivoteo)
            {
                // Rotates the corner around the X axis through the pivot height: measure from the
                // pivot, rotate in the Y-Z plane, then convert back to an offset from the box
                // centre.
                double dy = caja.Y + y - caja.PivoteY;
                double nr = dy * cosB - z * senB, nz = dy * senB + z * cosB;
                y = caja.PivoteY + nr - caja.Y;
                z = nz;
            }
            _vertices[i] = (caja.X + x, caja.Y + y, caja.Z + z);
        }
        foreach (var (cara, eje, signo) in Caras)
        {
            // The visibility test uses the axis-aligned normal after the view rotation only; the
            // swing is not applied to it.
            var normal = eje == 0 ? ((double)signo, 0d, 0d) : eje == 1 ? (0d, (double)signo, 0d) : (0d, 0d, (double)signo);
            var (_, _, zn) = Girado(normal.Item1, normal.Item2, normal.Item3, cosG, senG, cosI, senI);
            if (zn <= 1e-3)
                continue; // De espaldas a la cámara.
            double media = 0;
            for (int j = 0; j < 4; j++)
            {
                var (gx, gy, z) = Girado(_vertices[cara[j]].Item1, _vertices[cara[j]].Item2, _vertices[cara[j]].Item3, cosG, senG, cosI, senI);
                // Screen Y grows downward, so model Y is negated; height 16 sits at the control's
                // centre. With height 400, escala is 10, the head top (32) lands 160 px above
                // centre and the feet 160 px below.
                _esquinas[j] = new Point(centro.X + gx * escala, centro.Y - (gy - 16) * escala);
                media += z;
            }
            media /= 4;

            // Boxes whose texture V is 32 or more get an empty rectangle on old textures, so all
            // their faces are dropped.
            var origen = TrozoDeTextura(caja, eje, signo, esAntigua);
            if (origen.Width <= 0)
                continue; // Las texturas antiguas (64×32) no traen esta parte.
            // The texture's top-left maps to the face's first corner, its width runs toward the
            // second and its height toward the fourth.
            var m = DeRectanguloAParalelogramo(origen, _esquinas[0], _esquinas[1], _esquinas[3]);
            var s = eje == 0 ? SombraLado : eje == 1 ? (signo > 0 ? null : SombraAbajo) : (signo > 0 ? SombraFrente : SombraDetras);
            // Stored average depth is the mean Z of the four rotated corners, used by the depth
            // sort.
            _caras[_cuantas++] = new Cara(media, m, origen, s);
        }
    }

    private static (double, double, double) Girado(double x, double y, double z, double cosG, double senG, double cosI, double senI)
    {
        // Turns by Giro around the vertical axis, then tilts by Inclinacion around the X axis.
        // With Giro 90, the normal (-1,0,0) ends with z 1 (visible) and the front normal (0,0,1)
        // with z 0 (hidden).
        double x1 = x * cosG + z * senG, z1 = -x * senG + z * cosG, y1 = y * cosI - z1 * senI, z2 = y * senI + z1 * cosI;
        return (x1, y1, z2);
    }

    private static Rect TrozoDeTextura(Caja c, int eje, int signo, bool esAntigua)
    {
        double w = c.Ancho, h = c.Alto, d = c.Fondo, u = c.U, v = c.V;
        // Uses the usual cube unfolding in a skin. The top row holds the top then the bottom; the
        // row below holds the side at x-, front, side at x+, then back. For the head (U 0, V 0,
        // size 8), the front is (8,8,8,8).
        var r = (eje, signo) switch
        {
            (1, -1) => new Rect(u + d + w, v, w, d),
            (1, 1) => new Rect(u + d, v, w, d),
            (0, -1) => new Rect(u, v + d, d, h),
            (2, 1) => new Rect(u + d, v + d, w, h),
            (0, 1) => new Rect(u + d + w, v + d, d, h),
            _ => new Rect(u + d + w + d, v + d, w, h)
        };
        return esAntigua && v >= 32 ? default : r;
    }

    private static Matrix DeRectanguloAParalelogramo(Rect origen, Point a, Point b, Point d)
    {
        // Screen displacement per texture pixel along the rectangle's width and height.
        var dirX = (b - a) / origen.Width;
        var dirY = (d - a) / origen.Height;
        // Affine matrix sending a texture point p to a + (p.X - origen.X)·dirX + (p.Y -
        // origen.Y)·dirY. With origen (8,8,8,8), a (100,50) and b (180,50), point (16,8) lands on
        // b.
        return new Matrix(dirX.X, dirX.Y, dirY.X, dirY.Y, a.X - origen.X * dirX.X - origen.Y * dirY.X, a.Y - origen.X * dirX.Y - origen.Y * dirY.Y);
    }

    private readonly record struct Cara(double Z, Matrix M, Rect Origen, IImmutableSolidColorBrush? Sombra);
}
