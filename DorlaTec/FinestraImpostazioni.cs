/*
 * Lets the menu change the Totem user and saves only settings that pass their own check. The
 * constructor builds a working copy of the starting settings, applying the imported site address
 * and user when present. Each press of Salva makes a fresh copy with the trimmed user. If the
 * check lists errors, they are written into the window and it stays open. Otherwise the copy goes
 * to Risultato and the window closes with OK. Annulla closes with Cancel and leaves Risultato
 * null.
 */
using System.Windows.Forms;
using DorlaTec.Core;

namespace DorlaTec;

// Impostazioni del Totem modificabili dal menu: verificate al salvataggio, gli errori restano scritti nella finestra.
internal sealed class FinestraImpostazioni : FinestraDialogo
{
    private readonly TextBox _utente;
    private readonly Label _errori;
    private readonly Impostazioni _iniziali;

    public Impostazioni? Risultato { get; private set; }

    /// <summary>
    /// Al primo avvio (<paramref name="primoAvvio"/>) la finestra non si chiude da sola e parte dai dati letti dal
    /// vecchio Totem, se ci sono; dal menu si chiude dopo due minuti senza tocchi.
    /// </summary>
    public FinestraImpostazioni(Impostazioni iniziali, bool primoAvvio, DatiVecchioTotem? importati)
        : base(primoAvvio ? null : TimeSpan.FromMinutes(2))
    {
        _iniziali = iniziali.Copia();
        // The imported site address has no field of its own, so it reaches Risultato only because
        // Salva copies _iniziali, which holds it from here on.
        if (importati?.IndirizzoSito is { } sito) _iniziali.IndirizzoSito = sito;
        _utente = Campo();
        // An imported user takes precedence; if importati is null, or its UtenteTotem is null, the
        // field starts from the current settings.
        _utente.Text = importati?.UtenteTotem ?? _iniziali.UtenteTotem;
        // Long error lists wrap at 640 pixels; the label keeps its text until the next failed
        // save, since a successful one closes the window.
        _errori = new Label { AutoSize = true, ForeColor = Stile.Errore, MaximumSize = new Size(640, 0), Text = " " };

        var impilato = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16),
        };
        impilato.Controls.Add(new Label { Text = primoAvvio ? "Primo avvio del Totem" : "Impostazioni",
            Font = Stile.Titolo, AutoSize = true });
        var griglia = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        Riga(griglia, "Utente Totem", _utente);
        impilato.Controls.Add(griglia);
        impilato.Controls.Add(_errori);
        // The on-screen keyboard always types into the user field, which is the only field in the
        // window.
        impilato.Controls.Add(new TastieraItaliana { Destinazione = _utente, Margin = new Padding(0, 6, 0, 6) });
        var pulsanti = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        var conferma = Stile.GrandePulsante("Salva");
        conferma.Width = 260;
        conferma.Click += ConfermaClic;
        var annulla = Stile.PulsanteSecondario("Annulla");
        annulla.Width = 260;
        annulla.Click += AnnullaClic;
        pulsanti.Controls.AddRange(new Control[] { conferma, annulla });
        impilato.Controls.Add(pulsanti);
        impilato.Controls.Add(Stile.LinkTastieraWindows(FuocoSulCampo));
        // Enter runs Salva and Esc runs AnnullaClic.
        AcceptButton = conferma;
        CancelButton = annulla;
        Controls.Add(impilato);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Shown += AlComparire;
    }

    private static TextBox Campo() => new() { Width = 460, Font = Stile.Testo };

    private static void Riga(TableLayoutPanel griglia, string etichetta, Control campo)
    {
        griglia.Controls.Add(new Label { Text = etichetta, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 10, 16, 10) });
        campo.Margin = new Padding(3, 6, 3, 6);
        griglia.Controls.Add(campo);
    }

    private void Salva()
    {
        // Copying again on every attempt keeps _iniziali untouched by a failed save, so each retry
        // starts from the same base plus the current field text; for example "  mario " is checked
        // and saved as "mario".
        var modifica = _iniziali.Copia();
        modifica.UtenteTotem = _utente.Text.Trim();
        var errori = modifica.Verifica();
        // Any error keeps the window open with Risultato unset, and lists the messages one per
        // line.
        if (errori.Count > 0)
        {
            _errori.Text = string.Join(Environment.NewLine, errori);
            return;
        }
        Risultato = modifica;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ConfermaClic(object? sender, EventArgs e) => Salva();

    private void AnnullaClic(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void FuocoSulCampo() => _utente.Focus();

    private void AlComparire(object? sender, EventArgs e)
    {
        _utente.Focus();
        // Puts the cursor after the prefilled text, e.g. at 5 for a five-character user, so typing
        // appends rather than inserting at the start.
        _utente.SelectionStart = _utente.Text.Length;
    }
}
