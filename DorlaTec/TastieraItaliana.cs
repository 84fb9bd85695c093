using DorlaTec.Core;

namespace DorlaTec;

/// <summary>
/// La tastiera italiana a schermo: un pulsante per tasto di <see cref="LayoutTastiera.Righe"/>, nelle sue righe e
/// larghezze. Scrive nel campo <see cref="Destinazione"/>, al cursore, senza mai prendergli il fuoco.
/// </summary>
internal sealed class TastieraItaliana : FlowLayoutPanel
{
    /// <summary>Larghezza in pixel di un tasto di larghezza 1.</summary>
    private const int Unita = 58;

    private readonly List<(Button Pulsante, Tasto Tasto)> _tasti = new();
    private bool _maiuscole;
    private bool _simboli;

    public TextBox? Destinazione { get; set; }

    public TastieraItaliana()
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        foreach (var riga in LayoutTastiera.Righe)
        {
            var pannello = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (var tasto in riga)
            {
                var pulsante = new TastoSchermo
                {
                    Size = new Size((int)(tasto.Larghezza * Unita), Unita), Font = Stile.Testo, UseMnemonic = false,
                    BackColor = tasto.Tipo == TipoTasto.Carattere ? Color.WhiteSmoke : Color.Gainsboro,
                    FlatStyle = FlatStyle.Flat, Margin = new Padding(2),
                };
                pulsante.Click += (_, _) => Premi(tasto);
                _tasti.Add((pulsante, tasto));
                pannello.Controls.Add(pulsante);
            }
            Controls.Add(pannello);
        }
        AggiornaEtichette();
    }

    /// <summary>Il testo del tasto nella tastiera attuale: simboli, maiuscole o minuscole.</summary>
    private string Testo(Tasto t) => _simboli ? t.Simbolo : _maiuscole ? t.Maiuscolo : t.Normale;

    private void AggiornaEtichette()
    {
        foreach (var (pulsante, tasto) in _tasti)
            pulsante.Text = Testo(tasto);
    }

    private void Premi(Tasto tasto)
    {
        switch (tasto.Tipo)
        {
            case TipoTasto.Maiuscole:
                _maiuscole = !_maiuscole;
                AggiornaEtichette();
                break;
            case TipoTasto.Simboli:
                _simboli = !_simboli;
                AggiornaEtichette();
                break;
            case TipoTasto.Spazio:
                Scrivi(" ");
                break;
            case TipoTasto.Cancella:
                Cancella();
                break;
            default:
                Scrivi(Testo(tasto));
                break;
        }
    }

    /// <summary>Scrive al cursore, al posto della parte selezionata.</summary>
    private void Scrivi(string testo)
    {
        if (Destinazione is not { } campo) return;
        var inizio = campo.SelectionStart;
        campo.Text = campo.Text.Remove(inizio, campo.SelectionLength).Insert(inizio, testo);
        campo.SelectionStart = inizio + testo.Length;
    }

    /// <summary>Cancella la parte selezionata, altrimenti il carattere prima del cursore.</summary>
    private void Cancella()
    {
        if (Destinazione is not { } campo) return;
        var inizio = campo.SelectionStart;
        var lunghezza = campo.SelectionLength;
        if (lunghezza == 0 && inizio > 0)
        {
            inizio--;
            lunghezza = 1;
        }
        campo.Text = campo.Text.Remove(inizio, lunghezza);
        campo.SelectionStart = inizio;
    }

    /// <summary>Un tasto che non si può selezionare: premerlo lascia il fuoco nel campo.</summary>
    private sealed class TastoSchermo : Button
    {
        public TastoSchermo() => SetStyle(ControlStyles.Selectable, false);
    }
}
