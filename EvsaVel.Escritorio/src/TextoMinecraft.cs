using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace EvsaVel.Escritorio;

// Los códigos de texto de Minecraft ("§" + carácter), tanto los de color como
// los de estilo (negrita, cursiva, subrayado, tachado), se convierten en trozos
// de texto coloreados y con estilo para colocarlos dentro de un TextBlock.
public static class TextoMinecraft
{
    // Paleta estándar de Minecraft: 0–9 y a–f
    private static readonly Dictionary<char, Color> Colores = new()
    {
        ['0'] = Color.Parse("#4A4A4A"),
        ['1'] = Color.Parse("#3F3FE0"),
        ['2'] = Color.Parse("#00AA00"),
        ['3'] = Color.Parse("#00AAAA"),
        ['4'] = Color.Parse("#C62828"),
        ['5'] = Color.Parse("#AA00AA"),
        ['6'] = Color.Parse("#FFAA00"),
        ['7'] = Color.Parse("#AAAAAA"),
        ['8'] = Color.Parse("#7A7A7A"),
        ['9'] = Color.Parse("#5555FF"),
        ['a'] = Color.Parse("#55FF55"),
        ['b'] = Color.Parse("#55FFFF"),
        ['c'] = Color.Parse("#FF5555"),
        ['d'] = Color.Parse("#FF55FF"),
        ['e'] = Color.Parse("#FFFF55"),
        ['f'] = Color.Parse("#FFFFFF"),
    };

    // Parte el texto en trozos (Run) según los códigos § que contiene.
    public static List<Run> Trozos(string texto)
    {
        var trozos = new List<Run>();
        if (string.IsNullOrEmpty(texto))
            return trozos;

        // Color actual (null = el del texto en el que se pinta) y los estilos activos
        Color? color = null;
        bool negrita = false, cursiva = false, subrayado = false, tachado = false;

        var actual = new System.Text.StringBuilder();

        void Volcar()
        {
            // Back-to-back codes leave the buffer empty, so no empty runs are produced.
            if (actual.Length == 0)
                return;

            var run = new Run(actual.ToString());
            // Without a colour, Foreground stays unset and the run inherits the TextBlock's
            // colour.
            if (color.HasValue)
                run.Foreground = new SolidColorBrush(color.Value);
            if (negrita)
                run.FontWeight = FontWeight.Bold;
            if (cursiva)
                run.FontStyle = FontStyle.Italic;
            if (subrayado || tachado)
            {
                var decoraciones = new TextDecorationCollection();
                if (subrayado)
                    decoraciones.AddRange(TextDecorations.Underline);
                if (tachado)
                    decoraciones.AddRange(TextDecorations.Strikethrough);
                run.TextDecorations = decoraciones;
            }
            trozos.Add(run);
            actual.Clear();
        }

        for (int i = 0; i < texto.Length; i++)
        {
            // A "§" at the very end has no code after it, so it is kept as literal text.
            if (texto[i] != '§' || i + 1 >= texto.Length)
            {
                actual.Append(texto[i]);
                continue;
            }

            // The pre-increment consumes the code character so it never reaches the output;
            // lowering it makes "§A" act like "§a". Unknown codes are dropped silently.
            char codigo = char.ToLowerInvariant(texto[++i]);
            // Flush before changing state so pending text keeps the style it was written with. For
            // example, "§cHola §lmundo" gives "Hola " in red and "mundo" in red bold.
            Volcar();

            if (Colores.TryGetValue(codigo, out var c))
            {
                // Un color resetea los estilos (igual que en Minecraft)
                color = c;
                negrita = cursiva = subrayado = tachado = false;
                continue;
            }

            switch (codigo)
            {
                case 'l': negrita = true; break;
                case 'o': cursiva = true; break;
                case 'n': subrayado = true; break;
                case 'm': tachado = true; break;
                case 'r':
                    color = null;
                    negrita = cursiva = subrayado = tachado = false;
                    break;
            }
            // 'k' (texto ofuscado) se ignora
        }

        // Text after the last code is still pending.
        Volcar();
        return trozos;
    }
}
