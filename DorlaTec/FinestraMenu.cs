/*
 * Shows the Totem menu as a column of large buttons. Each action button stores its AzioneMenu in
 * Scelta and closes with OK, while "Chiudi menu" closes with Cancel. The update entry depends on
 * the two constructor arguments, and entries marked with the lock emoji are only labelled that way
 * here. Below the buttons, a two-column table lists the PC information pairs. At the bottom, a
 * link reports TastieraWindows as a choice. Two minutes without touches close the window through
 * the base class.
 */
using System.Windows.Forms;

namespace DorlaTec;

// Menu del Totem: una voce per azione, la scelta resta in Scelta; si chiude da solo dopo due minuti senza tocchi.
internal sealed class FinestraMenu : FinestraDialogo
{
    /// <summary>
    /// Stays at the default AzioneMenu value when the menu is closed with Cancel or by inactivity,
    /// so callers should check DialogResult first.
    /// </summary>
    public AzioneMenu Scelta { get; private set; }
    public FinestraMenu(string? versioneNuova = null, int? percentualeDownload = null) : base(TimeSpan.FromMinutes(2))
    {
        var impilato = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16),
        };
        impilato.Controls.Add(new Label { Text = "Totem RALDEDEX", Font = Stile.Titolo, AutoSize = true,
            Margin = new Padding(8, 0, 8, 12) });
        Aggiungi(impilato, "Torna alla pagina iniziale", AzioneMenu.TornaAllInizio);
        Aggiungi(impilato, "Assistenza", AzioneMenu.Assistenza);
        // A known new version always wins: "1.2.3" with any percentage gives NuovoAggiornamento.
        // With no version, a value of 40 gives the label "Download aggiornamento… 40%", which
        // still reports ControllaAggiornamenti. With both values null, the plain check entry
        // appears. The percentage is read once here and does not change while the menu is open.
        if (versioneNuova == null && percentualeDownload is int inCorso)
            Aggiungi(impilato, $"Download aggiornamento… {inCorso}%", AzioneMenu.ControllaAggiornamenti);
        else if (versioneNuova == null)
            Aggiungi(impilato, "Controlla aggiornamenti", AzioneMenu.ControllaAggiornamenti);
        else
            AggiungiPulsante(impilato, Stile.PulsanteNovita("●  Nuovo aggiornamento  🔒"), AzioneMenu.NuovoAggiornamento);
        Aggiungi(impilato, "Impostazioni  🔒", AzioneMenu.Impostazioni);
        Aggiungi(impilato, "Riavvia  🔒", AzioneMenu.Riavvia, Stile.Pericolo);
        Aggiungi(impilato, "Spegni  🔒", AzioneMenu.Spegni, Stile.Pericolo);
        Aggiungi(impilato, "Esci dal Totem  🔒", AzioneMenu.Esci, Stile.Pericolo);
        var chiudi = Stile.PulsanteSecondario("Chiudi menu");
        chiudi.Margin = new Padding(8, 20, 8, 8);
        chiudi.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        impilato.Controls.Add(chiudi);
        CancelButton = chiudi;

        // Labels and values are added alternately, so with two columns each pair fills one row.
        var info = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(8, 12, 8, 0),
        };
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // This smaller font is used only for the PC information table, and is released with the window.
        var caratteristiche = new System.Drawing.Font("Segoe UI", 10);
        // Tying the font to Disposed frees it together with every label that uses it.
        Disposed += (_, _) => caratteristiche.Dispose();
        foreach (var (etichetta, valore) in Sistema.InformazioniPC())
        {
            info.Controls.Add(new Label { Text = etichetta, Font = caratteristiche, AutoSize = true,
                ForeColor = System.Drawing.Color.Gray, Margin = new Padding(0, 2, 12, 2) });
            // Il nome del prodotto può essere lungo: a capo sotto la colonna delle etichette invece di sfondarla.
            info.Controls.Add(new Label { Text = valore, Font = caratteristiche, AutoSize = true,
                ForeColor = System.Drawing.Color.DimGray, MaximumSize = new System.Drawing.Size(300, 0),
                Margin = new Padding(0, 2, 0, 2) });
        }
        impilato.Controls.Add(info);

        // No focus callback is needed, because the menu closes as soon as the link is used.
        var tastiera = Stile.LinkTastieraWindows(null);
        // The link opens the keyboard itself (Stile.LinkTastieraWindows), then closes the menu and
        // reports TastieraWindows like any other choice.
        tastiera.LinkClicked += (_, _) => { Scelta = AzioneMenu.TastieraWindows; DialogResult = DialogResult.OK; Close(); };
        impilato.Controls.Add(tastiera);

        Controls.Add(impilato);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    private void Aggiungi(FlowLayoutPanel elenco, string testo, AzioneMenu azione, System.Drawing.Color? colore = null)
        => AggiungiPulsante(elenco, Stile.GrandePulsante(testo, colore), azione);

    private void AggiungiPulsante(FlowLayoutPanel elenco, Button b, AzioneMenu azione)
    {
        // The lambda captures azione, so each button reports its own action even though all of
        // them share this code.
        b.Click += (_, _) => { Scelta = azione; DialogResult = DialogResult.OK; Close(); };
        elenco.Controls.Add(b);
    }
}
