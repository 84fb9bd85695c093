using DorlaTec.Core;

namespace DorlaTec;

// Avvio del Totem: prima un aggiornamento in attesa, poi le impostazioni (al primo avvio chieste all'operatore),
// infine la finestra a tutto schermo.
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Le eccezioni sfuggite all'interfaccia finiscono nel registro invece di chiudere il Totem.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Registro.Errore("eccezione non gestita", e.Exception);

        var finestra = Avvia();
        if (finestra is not null) Application.Run(finestra);
    }

    /// <summary>La finestra del Totem da aprire, o null se il programma deve finire subito.</summary>
    internal static FinestraTotem? Avvia()
    {
        if (InstallaAggiornamentoInAttesa()) return null;

        var archivio = new ArchivioImpostazioni(Percorsi.FileImpostazioni);
        var impostazioni = archivio.Carica() ?? PrimoAvvio(archivio);
        return impostazioni is null ? null : new FinestraTotem(archivio, impostazioni);
    }

    /// <summary>Un Setup verificato in attesa si installa, finché i tentativi lo consentono: true se è partito e il
    /// programma deve finire. Senza niente di più nuovo l'aggiornamento è già applicato e la cartella si svuota.</summary>
    internal static bool InstallaAggiornamentoInAttesa()
    {
        var pronto = GestoreAggiornamenti.LeggiPronto();
        if (pronto is null)
        {
            new CartellaAggiornamenti(Percorsi.CartellaAggiornamenti).Svuota();
            return false;
        }
        if (pronto.Tentativi >= PoliticaAggiornamenti.TentativiAutomaticiMassimi)
        {
            Registro.Scrivi($"Aggiornamento {pronto.Versione.ToString(3)}: {pronto.Tentativi} tentativi già fatti, si attende l'autore");
            return false;
        }
        return GestoreAggiornamenti.AvviaInstallazione(pronto, "avvio") is null;
    }

    /// <summary>Senza file impostazioni: utente e sito dal vecchio Totem, il resto lo chiede la finestra.
    /// Null se l'operatore annulla.</summary>
    internal static Impostazioni? PrimoAvvio(ArchivioImpostazioni archivio)
    {
        Registro.Scrivi("Primo avvio: nessun file impostazioni");
        var importati = ImportaVecchioTotem.Leggi(ImportaVecchioTotem.PercorsoPredefinito);
        if (importati is not null) Registro.Scrivi("Dati letti dal vecchio Totem");
        using var finestra = new FinestraImpostazioni(new Impostazioni(), true, importati);
        if (finestra.ShowDialog() != DialogResult.OK || finestra.Risultato is null)
        {
            Registro.Scrivi("Primo avvio annullato");
            return null;
        }
        archivio.Salva(finestra.Risultato);
        Registro.Scrivi("Impostazioni salvate");
        return finestra.Risultato;
    }
}
