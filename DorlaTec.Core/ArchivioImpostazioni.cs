using System.IO;
using System.Text.Json;

namespace DorlaTec.Core;

/// <summary>
/// Legge e scrive il file impostazioni.json. La copia .bak viene aggiornata
/// solo dopo una scrittura riuscita, così resta sempre l'ultima versione
/// valida anche se la corrente viene persa o corrotta.
/// </summary>
public sealed class ArchivioImpostazioni
{
    private static readonly JsonSerializerOptions OpzioniJson = new() { WriteIndented = true };

    public ArchivioImpostazioni(string percorsoFile)
    {
        PercorsoFile = percorsoFile;
    }

    public string PercorsoFile { get; }
    public string PercorsoCopia => PercorsoFile + ".bak";

    public bool Esiste => File.Exists(PercorsoFile);

    /// <summary>Carica il file principale, oppure la copia se il principale è illeggibile.</summary>
    public Impostazioni? Carica()
    {
        // The copy is used when the main file is missing, unreadable, or fails Verifica. The
        // result is null only if both fail.
        return LeggiFile(PercorsoFile) ?? LeggiFile(PercorsoCopia);
    }

    /// <exception cref="InvalidOperationException">impostazioni non valide</exception>
    public void Salva(Impostazioni impostazioni)
    {
        var problemi = impostazioni.Verifica();
        if (problemi.Count > 0)
            throw new InvalidOperationException(string.Join(" ", problemi));

        var cartella = Path.GetDirectoryName(Path.GetFullPath(PercorsoFile))!;
        Directory.CreateDirectory(cartella);

        // The current version is stamped before writing, so a saved file always carries
        // VersioneCorrente.
        impostazioni.Versione = Impostazioni.VersioneCorrente;

        var temporaneo = PercorsoFile + ".tmp";
        // The new content goes to .tmp first, so a failure while writing leaves the main file
        // untouched.
        File.WriteAllText(temporaneo, JsonSerializer.Serialize(impostazioni, OpzioniJson));

        // Solo se il file corrente è leggibile diventa copia: mai sovrascrivere
        // un .bak buono con roba corrotta.
        if (File.Exists(PercorsoFile) && LeggiFile(PercorsoFile) is not null)
            File.Copy(PercorsoFile, PercorsoCopia, overwrite: true);

        // The order is new .tmp, then the backup of the old file, then the replace. The .bak
        // always holds the last valid file before this save.
        File.Move(temporaneo, PercorsoFile, overwrite: true);
    }

    private static Impostazioni? LeggiFile(string percorso)
    {
        try
        {
            if (!File.Exists(percorso)) return null;
            var testo = File.ReadAllText(percorso);
            var imp = JsonSerializer.Deserialize<Impostazioni>(testo, OpzioniJson);
            // A file that parses but fails Verifica counts as unreadable, so Carica falls back to
            // the copy.
            return imp is not null && imp.Verifica().Count == 0 ? imp : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
