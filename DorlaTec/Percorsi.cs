namespace DorlaTec;

/// <summary>
/// La cartella dati del programma (CARTELLA-RALDEDEX) e i file che contiene. Sta nei dati locali dell'utente:
/// sotto Mono è XDG_DATA_HOME, così una prova la sposta in una cartella sua.
/// </summary>
internal static class Percorsi
{
    public static string CartellaDati { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALDEDEX");

    public static string FileImpostazioni => Path.Combine(CartellaDati, "impostazioni.json");

    public static string FileLog => Path.Combine(CartellaDati, "log.txt");

    public static string CartellaAggiornamenti => Path.Combine(CartellaDati, "aggiornamenti");

    public static string CartellaWebView2 => Path.Combine(CartellaDati, "WebView2");
}
