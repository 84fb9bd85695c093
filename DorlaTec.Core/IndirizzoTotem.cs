namespace DorlaTec.Core;

/// <summary>
/// Costruisce gli indirizzi usati dal kiosk. Blocco puro, senza finestra.
/// </summary>
public static class IndirizzoTotem
{
    /// <summary>
    /// Indirizzo che avvia l'accesso automatico. Il percorso usato è
    /// sempre login.aspx (minuscolo), anche se il sito risponde su
    /// indirizzi maiuscoli.
    /// </summary>
    public static Uri Costruisci(string indirizzoSito, string idTotem)
    {
        var base_ = indirizzoSito.TrimEnd('/');
        // The id is escaped, so '&' or '=' in it cannot add or change query parameters.
        return new Uri(base_ + "/login.aspx?idtotem=" + Uri.EscapeDataString(idTotem) + "&_action=authdir");
    }

    /// <summary>
    /// True solo per la pagina di login dello stesso sito, senza l'azione
    /// di accesso automatico. Arrivare a login.aspx per ordine suo non
    /// deve portare a un nuovo recupero.
    /// </summary>
    public static bool EPaginaLogin(Uri? paginaCorrente, string indirizzoSito)
    {
        if (paginaCorrente is null || !Uri.TryCreate(indirizzoSito, UriKind.Absolute, out var base_))
            return false;
        // Only the host is compared, ignoring case. Scheme and port are not compared.
        if (!string.Equals(paginaCorrente.Host, base_.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!paginaCorrente.AbsolutePath.EndsWith("/login.aspx", StringComparison.OrdinalIgnoreCase))
            return false;
        // The auto-login address itself carries _action=authdir and is never counted as a plain
        // login page.
        return !paginaCorrente.Query.Contains("_action=authdir", StringComparison.OrdinalIgnoreCase);
    }
}
