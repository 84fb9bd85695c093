namespace DorlaTec;

/// <summary>Caratteri, colori e pulsanti comuni alle finestre del Totem, grandi per il tocco.</summary>
internal static class Stile
{
    public static readonly Font Titolo = new("Segoe UI", 20, FontStyle.Bold);
    public static readonly Font Testo = new("Segoe UI", 14);
    private static readonly Font TestoNovita = new(Testo, FontStyle.Bold);

    public static readonly Color Sfondo = Color.White;
    public static readonly Color Errore = Color.Firebrick;
    public static readonly Color Pericolo = Color.DarkRed;

    private static readonly Color Principale = Color.SteelBlue;
    private static readonly Color Novita = Color.SeaGreen;

    /// <summary>Pulsante principale, pieno di colore.</summary>
    public static Button GrandePulsante(string testo, Color? colore = null)
    {
        var b = Pulsante(testo, colore ?? Principale, Color.White);
        b.Size = new Size(420, 64);
        return b;
    }

    /// <summary>Pulsante secondario (Annulla, Chiudi), chiaro.</summary>
    public static Button PulsanteSecondario(string testo)
    {
        var b = Pulsante(testo, Color.Gainsboro, Color.Black);
        b.Size = new Size(420, 52);
        return b;
    }

    /// <summary>Il pulsante di un aggiornamento nuovo: in evidenza.</summary>
    public static Button PulsanteNovita(string testo)
    {
        var b = GrandePulsante(testo, Novita);
        b.Font = TestoNovita;
        return b;
    }

    private static Button Pulsante(string testo, Color sfondo, Color colore)
    {
        var b = new Button
        {
            Text = testo, Font = Testo, BackColor = sfondo, ForeColor = colore, FlatStyle = FlatStyle.Flat,
            UseMnemonic = false, Cursor = Cursors.Hand, Margin = new Padding(8, 4, 8, 4),
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>Il collegamento che apre la tastiera di Windows e poi esegue <paramref name="dopo"/>.</summary>
    public static LinkLabel LinkTastieraWindows(Action? dopo)
    {
        var link = new LinkLabel { Text = "Apri la tastiera di Windows", AutoSize = true, Margin = new Padding(8, 12, 8, 4) };
        link.LinkClicked += (_, _) =>
        {
            Sistema.ApriTastieraWindows();
            dopo?.Invoke();
        };
        return link;
    }

    /// <summary>Una copia dell'immagine con il pallino degli aggiornamenti in alto a destra.</summary>
    public static Image ConPallino(Image immagine)
    {
        var copia = new Bitmap(immagine);
        using var g = Graphics.FromImage(copia);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var lato = copia.Width / 3;
        g.FillEllipse(Brushes.Red, copia.Width - lato - 1, 1, lato, lato);
        return copia;
    }
}
