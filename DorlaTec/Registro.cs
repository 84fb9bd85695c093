namespace DorlaTec;

/// <summary>Il file log.txt: una riga con data e ora per ogni evento, gli errori con la loro eccezione.</summary>
internal static class Registro
{
    private static readonly object Blocco = new();

    public static void Scrivi(string testo)
    {
        var riga = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {testo}{Environment.NewLine}";
        try
        {
            // Scrivono anche i thread dei download e degli eventi di sistema.
            lock (Blocco)
            {
                Directory.CreateDirectory(Percorsi.CartellaDati);
                File.AppendAllText(Percorsi.FileLog, riga);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Un registro che non si può scrivere non deve fermare il Totem.
        }
    }

    public static void Errore(string dove, Exception e) => Scrivi($"ERRORE {dove}: {e}");
}
