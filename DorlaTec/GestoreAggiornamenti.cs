using System.ComponentModel;
using System.Diagnostics;
using DorlaTec.Core;

namespace DorlaTec;

/// <summary>
/// Gli aggiornamenti del Totem: i controlli in sottofondo (il primo qualche minuto dopo l'avvio, poi alle ore di
/// <see cref="PoliticaAggiornamenti.OreControllo"/>), quello chiesto dal menu e l'avvio del Setup verificato.
/// Un controllo alla volta: chi ne chiede un altro mentre gira aspetta lo stesso.
/// </summary>
internal sealed class GestoreAggiornamenti : IDisposable
{
    /// <summary>La chiave pubblica dell'autore: verifica la firma di ogni manifesto.</summary>
    internal const string ChiavePubblica = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPx+KYG8g31ZrmgxWSaspKknv+Io/
        hCQkU/LJyC8EarpQd5txCOBYEScs8uv+f/OIfszzeDSZyEexyioygI7gmw==
        -----END PUBLIC KEY-----
        """;

    private static readonly HttpClient Http = new();

    private readonly Func<string> _canale;
    private readonly Random _caso = new();
    private readonly System.Windows.Forms.Timer _prossimo = new();
    private readonly CancellationTokenSource _chiusura = new();
    private Task<EsitoControllo>? _inCorso;
    private ControlloAggiornamenti? _controllo;
    private bool _chiuso;

    /// <summary>Un aggiornamento scaricato e verificato, sul thread dell'interfaccia.</summary>
    public event Action<PacchettoPronto>? Pronto;

    public GestoreAggiornamenti(Func<string> canale)
    {
        _canale = canale;
        _prossimo.Tick += async (_, _) =>
        {
            _prossimo.Stop();
            try
            {
                await ControllaAsync("automatico", _chiusura.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Registro.Errore("controllo aggiornamenti automatico", ex);
            }
            Programma(PoliticaAggiornamenti.ProssimoControllo(DateTime.Now, _caso.NextDouble()) - DateTime.Now);
        };
    }

    private static Version Installata => Version.Parse(Sistema.Versione);

    private static CartellaAggiornamenti Cartella => new(Percorsi.CartellaAggiornamenti);

    /// <summary>Il download del controllo in corso finché non è completato, altrimenti null.</summary>
    public AvanzamentoDownload? DownloadInCorso => _controllo is { DownloadCompletato: false } c ? c.Download : null;

    /// <summary>Fa partire i controlli in sottofondo.</summary>
    public void Avvia() => Programma(PoliticaAggiornamenti.AttesaDopoAvvio(_caso.NextDouble()));

    private void Programma(TimeSpan attesa)
    {
        if (_chiuso) return;
        Registro.Scrivi($"Prossimo controllo aggiornamenti tra {attesa.TotalMinutes:0} minuti");
        _prossimo.Interval = (int)Math.Max(1_000, attesa.TotalMilliseconds);
        _prossimo.Start();
    }

    /// <summary>
    /// Un controllo adesso, o quello già in corso. <paramref name="annulla"/> smette solo di aspettarlo: il download
    /// continua in background e si ferma solo alla chiusura del Totem.
    /// </summary>
    public Task<EsitoControllo> ControllaAsync(string motivo, CancellationToken annulla)
    {
        if (_inCorso is not { IsCompleted: false }) _inCorso = EseguiAsync(motivo);
        return _inCorso.WaitAsync(annulla);
    }

    private async Task<EsitoControllo> EseguiAsync(string motivo)
    {
        Registro.Scrivi($"Controllo aggiornamenti ({motivo})");
        try
        {
            _controllo = new ControlloAggiornamenti(Http, PoliticaAggiornamenti.IndirizzoCanale(_canale()),
                ChiavePubblica, Cartella, Installata, new Progress<AvanzamentoDownload>(a =>
                {
                    if (a.Ricevuti == 0) Registro.Scrivi($"Download della versione {a.Versione.ToString(3)}");
                    else if (a.Ricevuti == a.Totale) Registro.Scrivi("Download completato: " + a.Riepilogo());
                }));
            var esito = await _controllo.EseguiAsync(_chiusura.Token);
            Registro.Scrivi($"Controllo aggiornamenti ({motivo}): {esito.Messaggio}");
            if (esito.Tipo == TipoEsitoControllo.Pronto && esito.Pacchetto is { } pacchetto && !_chiuso)
                Pronto?.Invoke(pacchetto);
            return esito;
        }
        finally
        {
            _controllo = null;
        }
    }

    /// <summary>Il pacchetto verificato in attesa nella cartella aggiornamenti, se più recente di questa versione.</summary>
    public static PacchettoPronto? LeggiPronto() => Cartella.LeggiPronto(ChiavePubblica, Installata);

    /// <summary>
    /// Conta il tentativo e avvia il Setup verificato. Null se è partito (il Totem deve chiudersi), altrimenti
    /// l'avviso da mostrare.
    /// </summary>
    public static string? AvviaInstallazione(PacchettoPronto pacchetto, string motivo)
    {
        var tentativo = Cartella.RegistraTentativo(pacchetto.Versione);
        Registro.Scrivi($"Installazione della versione {pacchetto.Versione.ToString(3)} ({motivo}), tentativo {tentativo}");
        try
        {
            Process.Start(new ProcessStartInfo(pacchetto.PercorsoSetup) { UseShellExecute = false })?.Dispose();
            return null;
        }
        catch (Exception e) when (e is Win32Exception or IOException)
        {
            Registro.Errore("avvio del Setup", e);
            return "Impossibile avviare l'installazione dell'aggiornamento.\nDettagli nel file log.txt.";
        }
    }

    /// <summary>Ferma i controlli; si può chiamare più volte.</summary>
    public void Dispose()
    {
        if (_chiuso) return;
        _chiuso = true;
        _prossimo.Stop();
        _prossimo.Dispose();
        _chiusura.Cancel();
    }
}
