using System.Data;
using Microsoft.Data.Sqlite;

namespace DorlaTec.Core;

/// <summary>
/// Dati copiati dal database del vecchio Totem.
/// La password non viene mai copiata: resta solo nel vecchio database, chiusa.
/// </summary>
public sealed record DatiVecchioTotem(string? UtenteTotem, string? IndirizzoSito);

public static class ImportaVecchioTotem
{
    /// <summary>
    /// Database del Totem così come scritto dall'installer: percorso assoluto.
    /// </summary>
    public const string PercorsoPredefinito = @"C:\dorlatec\totemmanager\totemmanager.db";

    /// <summary>
    /// Legge i due valori dalla tabella di configurazione, in sola lettura.
    /// Ogni valore viene confrontato da sé: un passaggio troppo largo potrebbe
    /// mescolare una chiave mancante con quella dell'altro valore.
    /// Non crea e non modifica nulla nel vecchio database.
    /// </summary>
    /// <returns>null se il database non esiste o non è leggibile</returns>
    public static DatiVecchioTotem? Leggi(string percorsoDatabase)
    {
        if (!File.Exists(percorsoDatabase)) return null;

        try
        {
            // Pooling is off so the connection does not keep the old database file open after
            // dispose.
            var b = new SqliteConnectionStringBuilder
            {
                DataSource = percorsoDatabase,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var conn = new SqliteConnection(b.ToString());
            conn.Open();

            using var cmd = conn.CreateCommand();
            // Solo le due chiavi necessarie, niente SELECT *
            cmd.CommandText =
                "SELECT chiave, valore FROM tbl_config_configurazione WHERE chiave IN ('totemuser', 'totemurl')";

            var valori = new Dictionary<string, string>(StringComparer.Ordinal);
            // Rows with NULL keys or values are skipped. If a key appears twice, the last row read
            // wins.
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                        valori[reader.GetString(0)] = reader.GetString(1);

            var dati = new DatiVecchioTotem(Prendi("totemuser"), Prendi("totemurl"));
            // Blank values become null and the others are trimmed. If neither value is usable, the
            // result is null, the same as for a missing database.
            return dati.UtenteTotem is null && dati.IndirizzoSito is null ? null : dati;

            string? Prendi(string chiave) =>
                valori.TryGetValue(chiave, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }
        catch (SqliteException)
        {
            // A missing table or a file that is not SQLite is treated like a missing database.
            return null;
        }
    }
}
