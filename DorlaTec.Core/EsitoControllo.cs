/*
 * Builds the result of an update check through three factory methods, one per kind; only the ready
 * kind carries a package, and its message names the package version.
 */
namespace DorlaTec.Core
{
    /// <summary>Esito di un controllo degli aggiornamenti.</summary>
    public enum TipoEsitoControllo
    {
        NessunAggiornamento,
        Errore,
        Pronto,
    }

    public sealed record EsitoControllo(
        TipoEsitoControllo Tipo,
        string Messaggio,
        PacchettoPronto? Pacchetto = null)
    {
        public static EsitoControllo Nessuno(string messaggio) => new(TipoEsitoControllo.NessunAggiornamento, messaggio);

        public static EsitoControllo Errore(string messaggio) => new(TipoEsitoControllo.Errore, messaggio);

        public static EsitoControllo Pronto(PacchettoPronto p) => new(
            TipoEsitoControllo.Pronto, "Aggiornamento " + p.Versione.ToString(3) + " pronto", p);
    }
}
