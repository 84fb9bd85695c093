using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorlaTec.Core;
using Timer = System.Windows.Forms.Timer;

namespace DorlaTec;

// Controllo degli aggiornamenti lanciato dal menu: spiega quello che si sta facendo e come si misura, consente di
// annullare (segnale Annulla del Token) e attende la fine del lavoro senza bloccare l'interfaccia. Restituisce
// l'esito; non applica nulla e non fa comparire finestre successive (le decide chi la apre).
internal sealed class FinestraAttesa : FinestraDialogo
{
    /// <summary>
    /// The work receives the token of _annulla. Cancelling that token is the only way this window
    /// can stop the work.
    /// </summary>
    private readonly Func<CancellationToken, Task<EsitoControllo>> _lavoro;
    /// <summary>
    /// Read every 250 ms. A null result means no download has started, so the window keeps showing
    /// the check.
    /// </summary>
    private readonly Func<AvanzamentoDownload?> _download;
    private readonly CancellationTokenSource _annulla = new();
    private readonly Timer _aggiornaBarra = new() { Interval = 250 };
    private readonly Label _titolo = new() { Font = Stile.Titolo, AutoSize = true };
    private readonly Label _spiegazione = new()
    {
        Text = "Se c'è una versione nuova viene scaricata: può richiedere qualche minuto.",
        AutoSize = true,
        MaximumSize = new System.Drawing.Size(640, 0),
        ForeColor = System.Drawing.Color.DimGray,
        Margin = new Padding(3, 8, 3, 16),
    };
    /// <summary>
    /// A maximum of 1000 gives tenths of a percent: 42.5% becomes a value of 425.
    /// </summary>
    private readonly ProgressBar _barra = new()
    {
        Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous, Size = new System.Drawing.Size(640, 32),
        Margin = new Padding(3, 4, 3, 8), Visible = false,
    };
    private readonly Label _dettagli = new()
    {
        AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), ForeColor = System.Drawing.Color.DimGray,
        Margin = new Padding(3, 0, 3, 16), Visible = false,
    };
    private readonly Button _pulsante = Stile.PulsanteSecondario("Annulla");

    public EsitoControllo? Esito { get; private set; }

    public FinestraAttesa(string testo, Func<CancellationToken, Task<EsitoControllo>> lavoro,
        Func<AvanzamentoDownload?> download) : base(null)
    {
        _lavoro = lavoro;
        _download = download;
        _titolo.Text = testo;
        var impilato = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24),
        };
        impilato.Controls.Add(_titolo);
        impilato.Controls.Add(_spiegazione);
        impilato.Controls.Add(_barra);
        impilato.Controls.Add(_dettagli);
        _pulsante.Click += (_, _) =>
        {
            // Continuare il download è innocuo: viene ricercato al prossimo avvio (l'installazione parte solo se manca la
            // cartella RALDEDEX nuova). È scritto apposta, per lasciare traccia di cosa sia successo il giorno dopo.
            if (_barra.Visible)
                Registro.Scrivi("Download aggiornamento: continua in background");
            // Cancel before closing, so the work sees the request. Abort tells the caller the user
            // left, as opposed to OK when the work finishes.
            _annulla.Cancel();
            DialogResult = DialogResult.Abort;
            Close();
        };
        impilato.Controls.Add(_pulsante);
        CancelButton = _pulsante;
        Controls.Add(impilato);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _aggiornaBarra.Tick += (_, _) => MostraAvanzamento();
        // Il lavoro parte ad avviso già visibile: prima, durante il controllo (due o tre secondi) il clic avrebbe fatto
        // sembrare non compiuta l'azione.
        Shown += async (_, _) =>
        {
            MostraAvanzamento();
            _aggiornaBarra.Start();
            await EseguiAsync();
        };
    }

    private void MostraAvanzamento()
    {
        // A tick that arrives after the window is gone must not touch disposed controls.
        if (IsDisposed) return;
        var avanzamento = _download();
        if (avanzamento == null) return;
        // The switch to the download view happens once, on the first non-null progress. Later
        // ticks only update the bar and the details.
        if (!_barra.Visible)
        {
            // La scoperta della versione e l'inizio del download arrivano insieme: a quel punto la finestra racconta
            // il download (titolo, barra, possibilità di continuare in background) invece del controllo appena iniziato.
            _titolo.Text = "Download della versione " + avanzamento.Versione.ToString(3);
            _spiegazione.Text = "Il Totem resta utilizzabile: si può chiudere questa finestra, il download continua.";
            _pulsante.Text = "Continua in background";
            _barra.Visible = true;
            _dettagli.Visible = true;
        }
        // The clamp keeps a percentage below 0 or above 100 from throwing on Value. For example,
        // 100.4% × 10 = 1004, which is stored as 1000.
        _barra.Value = Math.Clamp((int)(avanzamento.Percentuale * 10), _barra.Minimum, _barra.Maximum);
        _dettagli.Text = avanzamento.Descrizione();
    }

    private async Task EseguiAsync()
    {
        try
        {
            Esito = await _lavoro(_annulla.Token);
        }
        catch (OperationCanceledException)
        {
            // The window is not closed here, because the button that cancelled has already closed
            // it.
            return; // annullato: chi ha chiesto l'annullamento ha già scelto cosa fare dopo
        }
        // Un lavoro che lasciasse passare un'eccezione non deve impedire di mostrare l'esito.
        catch (Exception ex)
        {
            Registro.Errore("controllo aggiornamenti dal menu", ex);
            Esito = EsitoControllo.Errore("errore imprevisto (dettagli in log.txt)");
        }
        // Stopped on every path except cancellation. In that case Dispose stops it.
        _aggiornaBarra.Stop();
        // If the user has already closed the window, Esito may still be set, but DialogResult
        // stays Abort.
        if (!IsDisposed && Visible)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// The timer and the token source belong to this window and are released with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _aggiornaBarra.Stop();
            _aggiornaBarra.Dispose();
            _annulla.Dispose();
        }
        base.Dispose(disposing);
    }
}
