namespace DorlaTec.Core;

/// <summary>
/// Configurazione del Totem. Serializzata su impostazioni.json.
/// </summary>
public sealed class Impostazioni
{
    public const int VersioneCorrente = 2;

    /// <summary>
    /// Sito raggiungibile senza parametri: il predefinito coincide con questo.
    /// </summary>
    public const string IndirizzoSitoPredefinito = "https://totem.portale.example";

    /// <summary>
    /// Minuti di inattività dopo cui il Totem torna all'accesso.
    /// </summary>
    public const int MinutiRitorno = 15;

    /// <summary>Canale con cui il Totem guarda gli aggiornamenti se nessuno è impostato.</summary>
    public const string CanaleAggiornamentiPredefinito = "stabile";

    /// <summary>
    /// True se la password, già rifinita, è accettata dalla tastiera: senza
    /// spazi ai bordi, non vuota e formata solo da caratteri che la
    /// tastiera a schermo può produrre. NON vietiamo né il punto né le cifre
    /// adiacenti: «xyz.123» sarebbe una password del tutto normale.
    /// </summary>
    public static bool PasswordMenuValida(string password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        // Edge spaces are rejected, not trimmed, so the stored password is exactly what was typed.
        if (password.Trim() != password) return false;
        foreach (var c in password)
            if (!LayoutTastiera.CaratteriDigitabili.Contains(c)) return false;
        return true;
    }

    public int Versione { get; set; } = VersioneCorrente;

    public string UtenteTotem { get; set; } = "";

    /// <summary>
    /// Indirizzo base del sito; viene aperto "tal quale" senza aggiungere / finali.
    /// </summary>
    public string IndirizzoSito { get; set; } = IndirizzoSitoPredefinito;

    /// <summary>
    /// Canale aggiornamenti, predefinito "stabile". È fuori dall'interfaccia:
    /// un valore non valido rende non valido il file impostazioni.
    /// </summary>
    public string CanaleAggiornamenti { get; set; } = CanaleAggiornamentiPredefinito;

    /// <returns>Lista vuota se il file è valido.</returns>
    public IReadOnlyList<string> Verifica()
    {
        var errori = new List<string>();
        // The user is rejected rather than trimmed when it has edge spaces, matching the password
        // rule.
        if (string.IsNullOrWhiteSpace(UtenteTotem))
            errori.Add("L'utente Totem è obbligatorio.");
        else if (UtenteTotem.Trim() != UtenteTotem)
            errori.Add("L'utente Totem non deve iniziare o finire con spazi.");

        // Both http and https are allowed. Query and fragment are rejected because Costruisci
        // appends its own query. The '#' is also checked on the raw text.
        if (!Uri.TryCreate(IndirizzoSito, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || IndirizzoSito.Contains('#'))
            errori.Add("L'indirizzo del sito nel file impostazioni.json non è valido.");

        if (!PoliticaAggiornamenti.CanaleValido(CanaleAggiornamenti))
            errori.Add("Il canale aggiornamenti nel file impostazioni.json non è valido.");

        return errori;
    }

    /// <summary>
    /// MemberwiseClone is shallow, but every property is a string or an int, so the copy shares no
    /// mutable state.
    /// </summary>
    public Impostazioni Copia() => (Impostazioni)MemberwiseClone();
}
