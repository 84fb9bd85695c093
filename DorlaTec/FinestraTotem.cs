using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DorlaTec.Core;

namespace DorlaTec;

/// <summary>
/// La finestra del Totem: tutto schermo, senza barre, con il sito dentro
/// (WebView2) e un pulsante discreto in basso a sinistra per il menu.
/// Qui ci sono solo il browser, il menu e la cura del guasto.
/// </summary>
internal sealed class FinestraTotem : Form
{
    /// <summary>Testo mostrato quando non c'è rete.</summary>
    private const string TestoAttesaRete = "In attesa di connessione a Internet…";

    /// <summary>Testo mostrato quando il browser si è fermato per un guasto.</summary>
    private const string TestoBrowserInterrotto = "Il Totem si è interrotto.\nRiavviare il PC dal menu in basso a sinistra.";

    private readonly ArchivioImpostazioni _archivio;
    private Impostazioni _impostazioni;

    /// <summary>Il browser WebView2, che riempie tutta la finestra.</summary>
    private readonly WebView2 _web;

    /// <summary>Il pulsante in basso a sinistra: apre il menu nascosto.</summary>
    private readonly Button _pulsanteMenu;

    /// <summary>Il testo che sostituisce il sito quando non c'è connessione.</summary>
    private readonly Label _avviso;

    /// <summary>Il conto del ritorno all'inizio per inattività.</summary>
    private readonly System.Windows.Forms.Timer _controlloInattivita;

    /// <summary>Il nuovo tentativo di caricamento dopo un errore di rete.</summary>
    private readonly System.Windows.Forms.Timer _nuovoTentativo;

    /// <summary>Il recupero quando il browser resta sulla pagina di login.</summary>
    private readonly System.Windows.Forms.Timer _recuperoLogin;

    /// <summary>Il controllo degli aggiornamenti in sottofondo.</summary>
    private readonly GestoreAggiornamenti _aggiornamenti;

    /// <summary>L'aggiornamento già scaricato, quando c'è: accende il pallino.</summary>
    private PacchettoPronto? _pacchettoPronto;

    /// <summary>L'icona del pulsante del menu, preparata una volta sola.</summary>
    private Image? _iconaMenu;

    /// <summary>La stessa immagine con il pallino degli aggiornamenti.</summary>
    private Image? _iconaMenuConPallino;

    private TimeSpan _ultimoRitorno;
    private TimeSpan _ultimoRecuperoLogin;
    private ulong _navigazioneCorrente;
    private int _tentativiFalliti;
    private bool _dialogoAperto;

    /// <summary>True quando il Totem può chiudersi da sé: per un errore,
    /// un aggiornamento, una riapertura o l'uscita per manutenzione.</summary>
    private bool _uscitaConsentita;
    private bool _chiusura;
    private bool _eventiSistemaAttivi;

    /// <summary>True quando il browser si è bloccato e il Totem lo sa: si
    /// smette di cercare di caricare una pagina che non arriverà e si mostra il
    /// testo invece del nulla.</summary>
    private bool _browserGuasto;

    /// <summary>True dopo la prima riapertura di questa sessione, per non farne
    /// in fila due se andasse storto anche quella.</summary>
    private bool _riaperturaTentata;

    /// <summary>True quando la riapertura è rinviata perché un dialogo è
    /// aperto (si riprova appena si chiude).</summary>
    private bool _recuperoInAttesa;

    public FinestraTotem(ArchivioImpostazioni archivio, Impostazioni impostazioni)
    {
        _archivio = archivio;
        _impostazioni = impostazioni;
        _aggiornamenti = new GestoreAggiornamenti(() => _impostazioni.CanaleAggiornamenti);
        _aggiornamenti.Pronto += SegnalaAggiornamento;
        _web = new WebView2 { Dock = DockStyle.Fill };
        _pulsanteMenu = new Button();
        _avviso = new Label();
        // Checked every 15 s; the limit itself, Impostazioni.MinutiRitorno, is in minutes.
        _controlloInattivita = new System.Windows.Forms.Timer { Interval = 15_000 };
        _nuovoTentativo = new System.Windows.Forms.Timer();
        _recuperoLogin = new System.Windows.Forms.Timer();
        _ultimoRitorno = Sistema.Adesso;
        // Starts one hour in the past so the first login page seen after start-up is never treated
        // as coming too soon after a previous recovery.
        _ultimoRecuperoLogin = Sistema.Adesso - TimeSpan.FromHours(1);

        Text = "DorlaTec";
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Falls back to a fixed size when no primary screen is reported.
        Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 800);
        WindowState = FormWindowState.Maximized;

        PreparaPulsanteMenu();
        PreparaAvviso();

        Controls.Add(_web);
        Controls.Add(_avviso);
        Controls.Add(_pulsanteMenu);
        // Both the browser and the notice fill the window, so z-order decides what shows: the
        // notice goes above the site and the button above the notice.
        _avviso.BringToFront();
        _pulsanteMenu.BringToFront();

        _controlloInattivita.Tick += ControllaInattivita;
        _nuovoTentativo.Tick += (_, _) =>
        {
            _nuovoTentativo.Stop();
            TornaAllInizio("nuovo tentativo dopo errore di rete");
        };
        _recuperoLogin.Tick += (_, _) =>
        {
            _recuperoLogin.Stop();
            ControllaPaginaLogin();
        };

        Load += async (_, _) => await AvviaBrowserAsync();
        Resize += (_, _) => PosizionaPulsanteMenu();
        FormClosing += AllaChiusura;
    }

    /// <summary>Prepara il pulsante in basso a sinistra: l'icona arriva dalle
    /// risorse del programma; se manca, resta un simbolo di testo.</summary>
    private void PreparaPulsanteMenu()
    {
        using Stream? fileIcona = typeof(FinestraTotem).Assembly
            .GetManifestResourceStream("strumenti.png");
        if (fileIcona is not null)
        {
            using Image immagine = Image.FromStream(fileIcona);
            _iconaMenu = new Bitmap(immagine, new Size(52, 52));
            // Both images are prepared once, so switching the dot only swaps the reference.
            _iconaMenuConPallino = Stile.ConPallino(_iconaMenu);
            _pulsanteMenu.Image = _iconaMenu;
        }
        else _pulsanteMenu.Text = "☰";
        _pulsanteMenu.Size = new Size(60, 60);
        _pulsanteMenu.FlatStyle = FlatStyle.Flat;
        _pulsanteMenu.FlatAppearance.BorderSize = 0;
        _pulsanteMenu.BackColor = Color.White;
        _pulsanteMenu.TabStop = false;
        _pulsanteMenu.Cursor = Cursors.Hand;
        _pulsanteMenu.Click += (_, _) => ApriMenu();
        PosizionaPulsanteMenu();
    }

    private void PosizionaPulsanteMenu()
    {
        _pulsanteMenu.Location = new Point(
            5,
            ClientSize.Height - _pulsanteMenu.Height - 5);
        _pulsanteMenu.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
    }

    /// <summary>Il testo grande che sostituisce il sito quando non c'è rete.</summary>
    private void PreparaAvviso()
    {
        _avviso.Dock = DockStyle.Fill;
        _avviso.TextAlign = ContentAlignment.MiddleCenter;
        _avviso.Font = Stile.Titolo;
        _avviso.BackColor = Color.White;
        _avviso.ForeColor = Color.DimGray;
        _avviso.Visible = false;
    }

    /// <summary>Il pallino sul pulsante del menu compare quando
    /// l'aggiornamento è pronto.</summary>
    private void SegnalaAggiornamento(PacchettoPronto pacchetto)
    {
        // Se la chiusura della finestra è già iniziata non la si tocca più.
        if (_chiusura || IsDisposed) return;
        // Logged only when the version changes, so repeated signals for the same package write
        // nothing new.
        if (_pacchettoPronto?.Versione != pacchetto.Versione)
            Registro.Scrivi($"Aggiornamento {pacchetto.Versione.ToString(3)} pronto: pallino sul menu");
        _pacchettoPronto = pacchetto;
        AggiornaPallino();
    }

    /// <summary>La stessa icona, con o senza pallino: l'immagine non si
    /// ridisegna, si cambia quella già pronta.</summary>
    private void AggiornaPallino()
    {
        bool presente = _pacchettoPronto is not null;
        if (_iconaMenu is not null)
            _pulsanteMenu.Image = presente ? _iconaMenuConPallino : _iconaMenu;
        else _pulsanteMenu.Text = presente ? "☰ ●" : "☰";
    }

    private void MostraAvviso(string testo)
    {
        _avviso.Text = testo;
        _avviso.Visible = true;
        // Bringing the notice forward would cover the button, so the button is brought back on top
        // to keep the menu reachable on every notice.
        _avviso.BringToFront();
        _pulsanteMenu.BringToFront();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // OnHandleCreated can run again when the handle is recreated. The flag keeps one
        // subscription, removed in RimuoviEventiSistema.
        if (_eventiSistemaAttivi) return;
        // Un solo aggancio: l'handle può essere ricreato e ogni volta si
        // sarebbe sommato un gestore in più.
        Microsoft.Win32.SystemEvents.PowerModeChanged += CambioAlimentazione;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += CambioRete;
        _eventiSistemaAttivi = true;
    }

    private void RimuoviEventiSistema()
    {
        if (!_eventiSistemaAttivi) return;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= CambioAlimentazione;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= CambioRete;
        _eventiSistemaAttivi = false;
    }

    private void EseguiSulThread(Action azione)
    {
        // The system events come from other threads, so the work is posted to the UI thread.
        // BeginInvoke needs a live handle.
        if (_chiusura || IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // State is checked again when the queued action runs, because the window may have
                // started closing between the post and its execution.
                if (!_chiusura && !IsDisposed) azione();
            }));
        }
        catch (InvalidOperationException)
        {
            // La finestra si sta già chiudendo: non resta niente da fare.
        }
    }

    private void CambioAlimentazione(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            EseguiSulThread(() => TornaAllInizio("ripresa dalla sospensione"));
    }

    private void CambioRete(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        try
        {
            // Only a network that comes back is handled. Losing it shows up as a failed navigation
            // instead.
            if (!e.IsAvailable) return;
            // Sulla schermata del guasto ritentare fa solo partire un browser
            // che rimuore di nuovo.
            EseguiSulThread(() =>
            {
                // Only the network-error screen is retried here. The crash screen stays until the
                // program is reopened or the PC restarts.
                if (_avviso.Visible && !_browserGuasto)
                {
                    _nuovoTentativo.Stop();
                    TornaAllInizio("rete tornata disponibile");
                }
            });
        }
        catch (Exception ex)
        {
            Registro.Errore("evento rete", ex);
        }
    }

    private async Task AvviaBrowserAsync()
    {
        try
        {
            CoreWebView2Environment ambiente = await CoreWebView2Environment.CreateAsync(
                null, Percorsi.CartellaWebView2);
            // The form may have closed while waiting for the environment. Continuing would touch a
            // disposed control.
            if (_chiusura || IsDisposed) return;
            await _web.EnsureCoreWebView2Async(ambiente);
            if (_chiusura || IsDisposed) return;
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            Registro.Errore("WebView2 mancante", ex);
            ChiudiConErrore("Manca il componente Microsoft Edge WebView2.\nReinstallare DorlaTec o installare WebView2 Runtime.");
            return;
        }
        catch (Exception ex)
        {
            Registro.Errore("avvio browser", ex);
            ChiudiConErrore("Impossibile avviare il browser del Totem.\nDettagli nel file log.txt.");
            return;
        }

        CoreWebView2 web = _web.CoreWebView2;
        CoreWebView2Settings impostazioni = web.Settings;
        impostazioni.AreDefaultContextMenusEnabled = false;
        impostazioni.AreDevToolsEnabled = false;
        impostazioni.IsStatusBarEnabled = false;
        impostazioni.IsZoomControlEnabled = false;
        impostazioni.AreBrowserAcceleratorKeysEnabled = false;
        impostazioni.IsGeneralAutofillEnabled = false;
        impostazioni.IsPasswordAutosaveEnabled = false;

        web.NewWindowRequested += NuovaFinestraRichiesta;
        web.NavigationStarting += NavigazioneInizio;
        web.NavigationCompleted += NavigazioneCompletata;
        web.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
            Registro.Scrivi("Download bloccato");
        };
        web.LaunchingExternalUriScheme += (_, e) =>
        {
            e.Cancel = true;
            // Only the scheme is logged, never the rest of the address.
            Registro.Scrivi($"Protocollo esterno bloccato: {e.Uri.Split(':')[0]}");
        };
        web.ProcessFailed += ProcessoBrowserFallito;

        Registro.Scrivi($"Avvio Totem, versione {Sistema.Versione}");
        // Undone at closing, so the screen is kept on only while the Totem runs.
        Sistema.MantieniSchermoAcceso(true);
        TornaAllInizio("avvio");
        _controlloInattivita.Start();

        // Se un aggiornamento è già sul disco ha diritto al pallino subito,
        // senza aspettare l'ora del controllo.
        PacchettoPronto? giàPronto = GestoreAggiornamenti.LeggiPronto();
        // Read before the background checks start, so a package already on disk lights the dot
        // without waiting for the first check.
        if (giàPronto is not null) SegnalaAggiornamento(giàPronto);
        _aggiornamenti.Avvia();
    }

    private void ChiudiConErrore(string messaggio)
    {
        if (_chiusura || IsDisposed) return;
        MessageBox.Show(this, messaggio, "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
        _uscitaConsentita = true;
        Close();
    }

    private void TornaAllInizio(string motivo)
    {
        // Never navigates before the browser is ready, after a crash, or during closing.
        if (_chiusura || _browserGuasto || _web.CoreWebView2 is null) return;
        _ultimoRitorno = Sistema.Adesso;
        Registro.Scrivi($"Ritorno all'inizio ({motivo})");
        try { _web.CoreWebView2.Navigate(IndirizzoTotem.Costruisci(_impostazioni.IndirizzoSito, _impostazioni.UtenteTotem).AbsoluteUri); }
        catch (Exception ex) { Registro.Errore("apertura indirizzo", ex); }
    }

    /// <summary>Le finestre nuove aperte dal sito si bloccano e si caricano
    /// nello stesso browser: niente popup imprevisti.</summary>
    private void NuovaFinestraRichiesta(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        // Only web addresses are reopened in the same view. Any other popup is dropped, because
        // Handled is already true.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? indirizzo)
            && (indirizzo.Scheme == Uri.UriSchemeHttps || indirizzo.Scheme == Uri.UriSchemeHttp))
            _web.CoreWebView2.Navigate(indirizzo.AbsoluteUri);
    }

    private void NavigazioneInizio(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // about: and data: pages are allowed besides http and https. An address that does not
        // parse is not cancelled here.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? indirizzo)
            && indirizzo.Scheme != Uri.UriSchemeHttps && indirizzo.Scheme != Uri.UriSchemeHttp
            && indirizzo.Scheme != "about" && indirizzo.Scheme != "data")
        {
            e.Cancel = true;
            Registro.Scrivi($"Navigazione bloccata verso {indirizzo.Scheme}:");
            return;
        }
        // Only navigations that were allowed get recorded. A cancelled one later completes with
        // OperationCanceled, and that result is ignored below.
        _navigazioneCorrente = e.NavigationId;
    }

    private void NavigazioneCompletata(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // In caduta non si annuncia più niente, né si scavalca la schermata
        // del guasto.
        if (_browserGuasto || _chiusura) return;
        // Only the navigation recorded last counts. A late completion from a superseded load must
        // not hide or show the notice, or restart the retry.
        if (e.NavigationId != _navigazioneCorrente) return; // un caricamento vecchio
        if (e.IsSuccess)
        {
            _tentativiFalliti = 0;
            _nuovoTentativo.Stop();
            _avviso.Visible = false;
            ControllaPaginaLogin();
            return;
        }

        // Una navigazione annullata non è un errore di rete: niente schermata
        // di errore.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            return;
        // Counts consecutive failures and is reset on the first success, so the wait grows only
        // during a continuous outage.
        _tentativiFalliti++;
        TimeSpan attesa = PoliticaRitorno.AttesaNuovoTentativo(_tentativiFalliti);
        Registro.Scrivi($"Errore di navigazione: {e.WebErrorStatus} (HTTP {e.HttpStatusCode}); nuovo tentativo tra {attesa.TotalSeconds:0} s");
        MostraAvviso(TestoAttesaRete);
        _nuovoTentativo.Stop();
        // The timer is restarted so only one retry is ever pending, with the wait taken from the
        // current failure count.
        _nuovoTentativo.Interval = (int)attesa.TotalMilliseconds;
        _nuovoTentativo.Start();
    }

    /// <summary>Se il sito riporta alla pagina di login senza che l'operatore
    /// l'abbia chiesto, il ciclo del Totem si è rotto in mezzo: si riparte
    /// dall'inizio, dopo l'attesa fra un recupero e il successivo.</summary>
    private void ControllaPaginaLogin()
    {
        // Any pending recheck is cancelled first, so at most one is waiting at a time.
        _recuperoLogin.Stop();
        if (_browserGuasto
            || _chiusura
            || _web.CoreWebView2 is null
            || !Uri.TryCreate(_web.CoreWebView2.Source, UriKind.Absolute, out Uri? indirizzo)
            || !IndirizzoTotem.EPaginaLogin(indirizzo, _impostazioni.IndirizzoSito)) return;

        TimeSpan trascorso = Sistema.Adesso - _ultimoRecuperoLogin;
        if (PoliticaRitorno.PuoRecuperareDalLogin(trascorso))
        {
            _ultimoRecuperoLogin = Sistema.Adesso;
            TornaAllInizio("pagina di login");
        }
        else
        {
            // The pause is measured from the last recovery. For example, 20 s elapsed gives a 40 s
            // wait. The 1,000 ms floor keeps the timer interval positive when the wait is tiny or
            // already negative: 59.5 s elapsed would give 500 ms, which is raised to 1,000.
            TimeSpan attesa = TimeSpan.FromMinutes(1) - trascorso;
            _recuperoLogin.Interval = Math.Max(1_000, (int)attesa.TotalMilliseconds);
            _recuperoLogin.Start();
        }
    }

    private void ProcessoBrowserFallito(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Registro.Scrivi($"Processo del browser fallito: {e.ProcessFailedKind}");
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                RecuperaDalCrash();
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                // A dead or hung page only needs a reload. The browser process itself is still
                // alive.
                TornaAllInizio("pagina bloccata");
                break;
        }
    }

    /// <summary>Cosa fare quando il browser di questa finestra è sparito:
    /// si mostra la schermata del guasto e si prova una volta a riaprire il
    /// programma.</summary>
    private void RecuperaDalCrash()
    {
        if (_chiusura) return;
        // A repeated call skips this block, so the timers stop and the crash text appears only
        // once.
        if (!_browserGuasto)
        {
            _browserGuasto = true;
            _controlloInattivita.Stop();
            _nuovoTentativo.Stop();
            _recuperoLogin.Stop();
            MostraAvviso(TestoBrowserInterrotto);
        }
        // Se la riapertura è già stata tentata resta la schermata del guasto.
        if (_riaperturaTentata) return;

        // Mai con un dialogo già aperto: il recupero si fa appena si chiude.
        if (_dialogoAperto)
        {
            _recuperoInAttesa = true;
            return;
        }
        // Set before the attempt, so a failed reopen also counts and is never tried a second time.
        _riaperturaTentata = true;
        if (Sistema.RiapriProgramma())
        {
            Registro.Scrivi("Browser chiuso: riapertura del programma");
            _uscitaConsentita = true;
            // The close is posted rather than run inline, so the browser event handler returns
            // before the window closes.
            EseguiSulThread(Close);
        }
        else
            Registro.Scrivi("Browser chiuso e riapertura fallita: serve un riavvio del PC");
    }

    /// <summary>Dopo 15 minuti senza tocchi la pagina torna all'inizio,
    /// ma mai mentre un dialogo è aperto e mai con un avviso sullo
    /// schermo.</summary>
    private void ControllaInattivita(object? sender, EventArgs e)
    {
        // The notice covers the network-error screen, which has its own retry timer, so inactivity
        // must not navigate over it.
        if (_dialogoAperto || _avviso.Visible || _browserGuasto) return;
        if (PoliticaRitorno.DeveTornareAllInizio(
            Sistema.TempoSenzaTocchi(), Sistema.Adesso - _ultimoRitorno, Impostazioni.MinutiRitorno))
            TornaAllInizio("inattività");
    }

    /// <summary>Il menu nascosto: Torna all'inizio, Assistenza, gli
    /// aggiornamenti, Impostazioni, Riavvia, Spegni ed Esci (questi ultimi
    /// con password). Il dialogo è modale: mentre è aperto il ritorno per
    /// inattività è sospeso.</summary>
    private void ApriMenu()
    {
        // Stops a second menu from stacking on top of the first, for example after a double tap.
        if (_dialogoAperto) return;
        _dialogoAperto = true;
        try
        {
            string? versioneNuova = _pacchettoPronto?.Versione.ToString(3);
            using var dialogo = new FinestraMenu(versioneNuova, (int?)_aggiornamenti.DownloadInCorso?.Percentuale);
            // This return still passes through finally, so FineDialogo runs and any pending
            // recovery is picked up.
            if (dialogo.ShowDialog(this) != DialogResult.OK) return;
            Registro.Scrivi($"Menu: {dialogo.Scelta}");
            switch (dialogo.Scelta)
            {
                case AzioneMenu.TornaAllInizio:
                    TornaAllInizio("menu");
                    break;
                case AzioneMenu.Assistenza:
                    string? errore = Sistema.AvviaAssistenza();
                    if (errore is not null)
                        MessageBox.Show(this, errore, "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case AzioneMenu.ControllaAggiornamenti:
                    ControllaAggiornamentiDalMenu();
                    break;
                case AzioneMenu.NuovoAggiornamento:
                    InstallaAggiornamentoDalMenu();
                    break;
                case AzioneMenu.Impostazioni:
                    // The password is asked only after the menu choice, and each protected action
                    // asks again.
                    if (ChiediPassword()) ApriImpostazioni();
                    break;
                case AzioneMenu.Riavvia:
                    if (ChiediPassword()) Sistema.Riavvia();
                    break;
                case AzioneMenu.Spegni:
                    if (ChiediPassword()) Sistema.Spegni();
                    break;
                case AzioneMenu.Esci:
                    if (ChiediPassword())
                    {
                        Registro.Scrivi("Uscita per manutenzione");
                        _uscitaConsentita = true;
                        Close();
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Registro.Errore("menu", ex);
        }
        finally
        {
            // Always clears the dialog flag, even after an exception, otherwise the inactivity
            // return would stay suspended for good.
            FineDialogo();
        }
    }

    /// <summary>Alla chiusura del dialogo <see cref="_dialogoAperto"/> torna
    /// falso: se nel frattempo il browser del Totem era sparito, il recupero
    /// rimasto in attesa parte adesso.</summary>
    private void FineDialogo()
    {
        _dialogoAperto = false;
        if (_recuperoInAttesa)
        {
            _recuperoInAttesa = false;
            RecuperaDalCrash();
        }
    }

    /// <summary>«Controlla aggiornamenti»: un controllo fatto adesso, con
    /// l'esito spiegato in una finestra. Se c'è una versione nuova si può
    /// installare subito o lasciarla al prossimo avvio.</summary>
    private void ControllaAggiornamentiDalMenu()
    {
        EsitoControllo? esito;
        using (var attesa = new FinestraAttesa(
            "Controllo aggiornamenti in corso…",
            annulla => _aggiornamenti.ControllaAsync("manuale", annulla),
            () => _aggiornamenti.DownloadInCorso))
        {
            // Cancelling the wait or closing it without OK leaves nothing to report.
            if (attesa.ShowDialog(this) != DialogResult.OK) return;
            esito = attesa.Esito;
        }
        if (esito is null) return;
        switch (esito.Tipo)
        {
            case TipoEsitoControllo.NessunAggiornamento:
                MessageBox.Show(this,
                    $"DorlaTec è aggiornato (versione {Sistema.Versione}).",
                    "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                break;
            // The guard requires a package. A downloaded result without one falls to default and
            // is shown as a failure.
            case TipoEsitoControllo.Pronto when esito.Pacchetto is { } pacchetto:
                if (MessageBox.Show(this,
                        $"È pronta la versione {pacchetto.Versione.ToString(3)} di DorlaTec.\n\nInstallarla ora? Il Totem si chiude e si riapre da solo in circa un minuto.\nAltrimenti si installerà al prossimo avvio del Totem.",
                        "DorlaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
                    && ChiediPassword())
                    EseguiInstallazione(pacchetto);
                break;
            default:
                MessageBox.Show(this,
                    $"Impossibile controllare gli aggiornamenti:\n{esito.Messaggio}\n\nIl Totem riproverà da solo più tardi.",
                    "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
        }
    }

    /// <summary>«Installa subito» dal menu quando il pallino c'è.</summary>
    private void InstallaAggiornamentoDalMenu()
    {
        PacchettoPronto? pacchetto = _pacchettoPronto;
        if (pacchetto is null) return;
        if (MessageBox.Show(this,
                $"Nuovo aggiornamento: versione {pacchetto.Versione.ToString(3)} di DorlaTec.\n\nInstallarlo ora? Il Totem si chiude e si riapre da solo in circa un minuto.\nAltrimenti si installerà al prossimo avvio del Totem.",
                "DorlaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            && ChiediPassword())
            EseguiInstallazione(pacchetto);
    }

    private void EseguiInstallazione(PacchettoPronto pacchetto)
    {
        string? errore = GestoreAggiornamenti.AvviaInstallazione(pacchetto, "Nuovo aggiornamento");
        // On success the window closes with exit allowed so the installer can take over.
        if (errore is not null)
        {
            // L'installazione non è partita: il pallino sparisce.
            _pacchettoPronto = null;
            AggiornaPallino();
            MessageBox.Show(this, errore, "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Registro.Scrivi("Chiusura per aggiornamento");
        _uscitaConsentita = true;
        Close();
    }

    private bool ChiediPassword()
    {
        using var dialogo = new FinestraPassword();
        return dialogo.ShowDialog(this) == DialogResult.OK;
    }

    private void ApriImpostazioni()
    {
        using var dialogo = new FinestraImpostazioni(_impostazioni, false, null);
        // A missing result is treated like a cancel.
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.Risultato is null) return;
        try
        {
            // Saved before the in-memory settings are replaced, so a failed save keeps the old
            // ones in use.
            _archivio.Salva(dialogo.Risultato);
            _impostazioni = dialogo.Risultato;
            Registro.Scrivi("Impostazioni salvate");
            TornaAllInizio("impostazioni cambiate");
        }
        catch (Exception ex)
        {
            Registro.Errore("salvataggio impostazioni", ex);
            MessageBox.Show(this, "Impossibile salvare le impostazioni.\nDettagli nel file log.txt.", "DorlaTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void AllaChiusura(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is blocked. Closes caused by Windows shutdown, the task manager or
        // Close after _uscitaConsentita go through.
        if (e.CloseReason == CloseReason.UserClosing && !_uscitaConsentita)
        {
            // Niente Alt-F4 per l'operatore: l'uscita passa dal menu e dalla password.
            e.Cancel = true;
            return;
        }
        // Set first so handlers and queued actions that run during teardown stop touching the
        // form.
        _chiusura = true;
        _aggiornamenti.Dispose();
        Sistema.MantieniSchermoAcceso(false);
        RimuoviEventiSistema();
        _controlloInattivita.Stop();
        _nuovoTentativo.Stop();
        _recuperoLogin.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _chiusura = true;
            RimuoviEventiSistema();
            _aggiornamenti.Dispose();
            _controlloInattivita.Dispose();
            _nuovoTentativo.Dispose();
            _recuperoLogin.Dispose();
            // Si sgancia l'immagine dal pulsante prima di liberarla.
            _pulsanteMenu.Image = null;
            _iconaMenu?.Dispose();
            _iconaMenuConPallino?.Dispose();
        }
        base.Dispose(disposing);
    }
}
