using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DorlaTec.Core;

/// <summary>
/// Verifica e scarica un aggiornamento dal canale pubblico.
///
/// Il canale è solo statico: non giungono dati di licenza, di totem, di
/// sessione né dati personali.
///
/// Prima viene scaricato e controllato il manifesto; il Setup si scarica
/// solo dopo, e viene tenuto in una cartella separata fino al riavvio.
/// Il codice non installa mai il Setup.
/// </summary>
public sealed class ControlloAggiornamenti
{
    private static readonly TimeSpan TempoManifesto = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TempoSetup = TimeSpan.FromMinutes(30);

    /// <summary>limite per i file piccoli del canale</summary>
    private const int LimiteManifesto = 64 * 1024;

    /// <summary>limite per il file con la firma</summary>
    private const int LimiteFirma = 4 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _canale;
    private readonly string _chiavePubblicaPem;
    private readonly CartellaAggiornamenti _cartella;
    private readonly Version _installata;
    private readonly IProgress<AvanzamentoDownload>? _avanzamento;

    public ControlloAggiornamenti(HttpClient http, Uri indirizzoCanale, string chiavePubblicaPem,
        CartellaAggiornamenti cartella, Version installata, IProgress<AvanzamentoDownload>? avanzamento = null)
    {
        // Only HTTPS channels are accepted here, and every response is checked again below,
        // because a redirect can change the scheme after the request is sent.
        if (indirizzoCanale.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Gli aggiornamenti si scaricano solo in HTTPS.", nameof(indirizzoCanale));
        _http = http;
        // The trailing slash makes new Uri(_canale, nome) append the file name. With ".../canale"
        // plus "versione.json" the result would be ".../versione.json". With ".../canale/" it is
        // ".../canale/versione.json".
        _canale = indirizzoCanale.AbsoluteUri.EndsWith('/') ? indirizzoCanale : new Uri(indirizzoCanale.AbsoluteUri + "/");
        _chiavePubblicaPem = chiavePubblicaPem;
        _cartella = cartella;
        _installata = installata;
        _avanzamento = avanzamento;
    }

    /// <summary>
    /// Argomento dell'ultimo segnale emesso, scritto a ogni notifica: il
    /// timer di avanzamento lo legge dall'interfaccia senza conservare
    /// altre copie del download.
    /// </summary>
    public AvanzamentoDownload? Download { get; private set; }

    /// <summary>
    /// True quando il download del Setup è concluso e verificato: il
    /// segnale finale può cadere dopo l'esame dell'esito (il download gira
    /// alcuni istanti più a lungo), e decide se mostrare il pulsante
    /// Installa o Riprova.
    /// </summary>
    public bool DownloadCompletato { get; private set; }

    /// <summary>
    /// Non lancia mai il Setup: verifica questo valore e lo mostra
    /// all'utente, che decide da solo quando riavviare.
    /// </summary>
    public async Task<EsitoControllo> EseguiAsync(CancellationToken annulla)
    {
        try
        {
            // 1) il manifesto, il suo elenco SHA256 e la firma
            var manifesto = await ScaricaPiccoloAsync("versione.json", LimiteManifesto, annulla)
                .ConfigureAwait(false);
            if (manifesto is null) return EsitoControllo.Errore("versione.json non disponibile sul server");

            var firmaGrezza = await ScaricaPiccoloAsync("versione.json.sig", LimiteFirma, annulla)
                .ConfigureAwait(false);
            if (firmaGrezza is null) return EsitoControllo.Errore("firma non disponibile sul server");
            var firma = System.Text.Encoding.ASCII.GetString(firmaGrezza);

            // The signature covers the raw manifest bytes and is checked before they are parsed,
            // so no field of an unsigned manifest is ever read.
            if (!FirmaAggiornamenti.Verifica(manifesto, firma, _chiavePubblicaPem))
                return EsitoControllo.Errore("firma dell'aggiornamento non valida: ignorato");

            var m = ManifestoAggiornamento.Leggi(manifesto);
            if (m is null) return EsitoControllo.Errore("versione.json non valido");

            // 2) il confronto viene fatto qui, dopo la firma
            if (!PoliticaAggiornamenti.EPiuRecente(m.VersioneLetta, _installata))
                return EsitoControllo.Nessuno(
                    $"nessun aggiornamento (sul server {m.Versione}, installata {_installata.ToString(3)})");

            // Se c'è già un Setup verificato della stessa versione si usa
            // quello, senza riscaricarlo.
            var pronto = _cartella.LeggiPronto(_chiavePubblicaPem, _installata);
            // An earlier Setup is reused only if its version matches the signed manifest and the
            // file on disk still matches that manifest's size and hash.
            if (pronto is not null && pronto.Versione == m.VersioneLetta
                && _cartella.SetupCorrisponde(pronto.PercorsoSetup, m))
                return EsitoControllo.Pronto(pronto);

            // 3) il Setup, solo se c'è un aggiornamento davvero
            var problema = await ScaricaSetupAsync(m, annulla).ConfigureAwait(false);
            // On any error the partial file has already been deleted in ScaricaSetupAsync, and
            // nothing has been saved.
            if (problema is not null) return EsitoControllo.Errore(problema);

            // 4) manifesto e firma si salvano dopo il Setup verificato
            _cartella.Salva(manifesto, firma, m, _cartella.NomeTemporaneo());

            // The result is read back through LeggiPronto so it passes the same check as a later
            // start would.
            pronto = _cartella.LeggiPronto(_chiavePubblicaPem, _installata);
            return pronto is null
                ? EsitoControllo.Errore("aggiornamento scaricato ma non verificabile")
                : EsitoControllo.Pronto(pronto);
        }
        catch (OperationCanceledException) when (annulla.IsCancellationRequested)
        {
            // Cancellation by the caller is passed on unchanged. Only cancellations from the
            // internal time limits become an error result.
            throw;
        }
        catch (OperationCanceledException)
        {
            // This is reached when TempoManifesto or TempoSetup expires without the caller
            // cancelling.
            return EsitoControllo.Errore("tempo scaduto");
        }
        catch (HttpRequestException e)
        {
            return EsitoControllo.Errore($"server non raggiungibile ({e.HttpRequestError})");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return EsitoControllo.Errore("errore nella cartella aggiornamenti (" + e.GetType().Name + ")");
        }
    }

    /// <summary>Scarica un file piccolo del canale, leggendolo per intero in memoria con il limite dato.</summary>
    private async Task<byte[]?> ScaricaPiccoloAsync(string nome, int limite, CancellationToken annulla)
    {
        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(annulla);
        // Each small file gets its own 30-second limit, on top of the caller's token.
        tempo.CancelAfter(TempoManifesto);

        using var richiesta = new HttpRequestMessage(HttpMethod.Get, new Uri(_canale, nome));
        // This asks intermediate caches not to serve a stored copy, so the manifest and signature
        // come from the same state of the channel.
        richiesta.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using var risposta = await _http.SendAsync(richiesta, HttpCompletionOption.ResponseHeadersRead, tempo.Token)
            .ConfigureAwait(false);
        if (!risposta.IsSuccessStatusCode)
            return null; // assente o errore: nessun aggiornamento
        // After redirects, RequestMessage.RequestUri holds the final address. A hop to plain HTTP
        // is rejected.
        if (risposta.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            return null;

        // This rejects early when the declared length is too large. The loop below still enforces
        // the limit, since the header can be absent.
        if (risposta.Content.Headers.ContentLength is { } lungo && lungo > limite)
            return null;

        using (var flusso = await risposta.Content.ReadAsStreamAsync(tempo.Token).ConfigureAwait(false))
        using (var memoria = new MemoryStream())
        {
            var buffer = new byte[8192];
            int letti;
            while ((letti = await flusso.ReadAsync(buffer, tempo.Token).ConfigureAwait(false)) > 0)
            {
                // With the 64 KiB limit, a 65,537-byte body is dropped on the read that crosses
                // 65,536, before the bytes are stored.
                if (memoria.Length + letti > limite)
                    return null;
                memoria.Write(buffer, 0, letti);
            }
            return memoria.ToArray();
        }
    }

    /// <summary>
    /// Scarica e verifica il Setup: dimensione dichiarata nel manifesto e
    /// SHA256 calcolato mentre si scrive. Il file viene prima tenuto come
    /// temporaneo e poi rinominato se la verifica riesce; verifica negativa
    /// o interruzione lo cancellano.
    /// </summary>
    private async Task<string?> ScaricaSetupAsync(ManifestoAggiornamento m, CancellationToken annulla)
    {
        Directory.CreateDirectory(_cartella.Percorso);
        var temporaneo = _cartella.NomeTemporaneo();
        var completato = false;
        try
        {
            using var tempo = CancellationTokenSource.CreateLinkedTokenSource(annulla);
            // One 30-minute limit covers the whole Setup transfer, not each read.
            tempo.CancelAfter(TempoSetup);
            using var risposta = await _http.GetAsync(new Uri(_canale, m.File),
                HttpCompletionOption.ResponseHeadersRead, tempo.Token).ConfigureAwait(false);
            if (!risposta.IsSuccessStatusCode || risposta.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                return $"Setup non disponibile sul server (HTTP {(int)risposta.StatusCode})";
            // A declared length that differs from the signed size is refused before anything is
            // written.
            if (risposta.Content.Headers.ContentLength is { } lunghezza && lunghezza != m.Dimensione)
                return "dimensione del Setup diversa da quella attesa";

            using var impronta = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var totale = 0L;
            var cronometro = System.Diagnostics.Stopwatch.StartNew();
            var ultimoAvviso = TimeSpan.Zero;
            Download = new AvanzamentoDownload(m.VersioneLetta, 0L, m.Dimensione, TimeSpan.Zero);
            _avanzamento?.Report(Download);

            using (var origine = await risposta.Content.ReadAsStreamAsync(tempo.Token).ConfigureAwait(false))
            using (FileStream destinazione = new(temporaneo, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await origine.ReadAsync(buffer, tempo.Token).ConfigureAwait(false)) > 0)
                {
                    totale += n;
                    // The download stops on the first block that goes past the signed size, so an
                    // endless stream cannot fill the disk.
                    if (totale > m.Dimensione) return "Setup più grande del previsto";
                    // The hash is built from the same bytes that are written, so the file is never
                    // read back to check it.
                    impronta.AppendData(buffer, 0, n);
                    await destinazione.WriteAsync(buffer.AsMemory(0, n), tempo.Token).ConfigureAwait(false);
                    // Avanzamento a intervalli regolari, non a ogni blocchetto.
                    var ora = cronometro.Elapsed;
                    // Download is updated on every block for the UI timer. Report is sent at most
                    // every 250 ms, plus once at the exact end.
                    Download = new AvanzamentoDownload(m.VersioneLetta, totale, m.Dimensione, ora);
                    if (ora - ultimoAvviso >= TimeSpan.FromMilliseconds(250) || totale == m.Dimensione)
                    {
                        ultimoAvviso = ora;
                        _avanzamento?.Report(Download);
                    }
                }
            }

            // This catches a stream that ends early when no length was declared.
            if (totale != m.Dimensione) return "Setup incompleto";
            if (Convert.ToHexStringLower(impronta.GetHashAndReset()) != m.Sha256)
                return "impronta del Setup non corrispondente: scartato";
            // This is set only after size and hash both match. Every other exit, including
            // exceptions, deletes the temporary file in finally.
            completato = true;
            DownloadCompletato = true;
            return null;
        }
        finally
        {
            if (!completato)
            {
                // Qualunque interruzione lascia nella cartella
                // aggiornamenti soltanto i file verificati: il
                // temporaneo parziale si cancella subito (un download
                // ripetuto ricomincia da zero).
                try { File.Delete(temporaneo); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
