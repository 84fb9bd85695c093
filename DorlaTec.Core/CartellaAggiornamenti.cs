using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorlaTec.Core
{
    /// <summary>
    /// Un aggiornamento scaricato, verificato e pronto per l'installazione.
    /// <para>
    /// <paramref name="Tentativi"/> conta i tentativi fatti per <i>questa</i>
    /// versione ed è persistente: chiudere e riaprire il totem non azzera il
    /// conteggio, e quando la versione cambia si riparte da zero.
    /// </para>
    /// </summary>
    public sealed record PacchettoPronto(Version Versione, string PercorsoSetup, int Tentativi);

    /// <summary>
    /// Il contenuto di <c>CARTELLA-RALDEDEX/aggiornamenti</c>: un manifesto, la
    /// sua firma e l'installer corrispondente.
    /// <para>
    /// È una cache, non uno stato: <b>ogni file letto viene verificato</b>
    /// prima di essere accettato, e il manifesto viene letto dagli stessi
    /// byte che la firma copre. Se qualcosa non torna non c'è nessun
    /// pacchetto pronto e si aspetta la pubblicazione successiva.
    /// </para>
    /// </summary>
    public sealed class CartellaAggiornamenti
    {
        /// <summary>
        /// Name of the file whose bytes are signed; it is written last in Salva.
        /// </summary>
        private const string NomeManifesto = "versione.json";
        private const string NomeFirma = "versione.json.sig";
        private const string NomeStato = "stato.json";

        public CartellaAggiornamenti(string percorso) => Percorso = percorso;

        /// <summary>Il percorso della cartella, ad esempio <c>CARTELLA-RALDEDEX/aggiornamenti</c>.</summary>
        public string Percorso { get; }

        private string FileManifesto => Path.Combine(Percorso, NomeManifesto);
        private string FileFirma => Path.Combine(Percorso, NomeFirma);
        private string FileStato => Path.Combine(Percorso, NomeStato);

        /// <summary>
        /// Il pacchetto pronto se e solo se è più recente di quello
        /// installato e il setup è intatto; altrimenti <c>null</c>.
        /// </summary>
        public PacchettoPronto? LeggiPronto(string chiavePubblicaPem, Version installata)
        {
            // A file deleted or locked between the checks and the reads counts as "nothing ready"
            // and is not an error.
            try
            {
                var m = ManifestoVerificato(chiavePubblicaPem);
                // A version that is the same or older is ignored even when it is validly signed,
                // so a republished old manifest cannot cause a downgrade.
                if (m is null || !PoliticaAggiornamenti.EPiuRecente(m.VersioneLetta, installata))
                    return null;

                // m.File has already been validated as an exact name with no directory parts, so
                // the combined path stays inside Percorso.
                var setup = Path.Combine(Percorso, m.File);
                if (!SetupCorrisponde(setup, m))
                    return null;

                // Attempts are looked up by the manifest's three-part string, the same form
                // RegistraTentativo writes with ToString(3).
                return new(m.VersioneLetta, setup, LeggiTentativi(m.Versione));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Il manifesto della cartella, purché esista la sua firma e sia valida sui
        /// byte letti; altrimenti <c>null</c>.
        /// </summary>
        internal ManifestoAggiornamento? ManifestoVerificato(string chiavePubblicaPem)
        {
            // Without either file there is no pending package; this path runs before any read is
            // attempted.
            if (!File.Exists(FileManifesto) || !File.Exists(FileFirma))
                return null;
            var byteManifesto = File.ReadAllBytes(FileManifesto);
            var firma = File.ReadAllText(FileFirma);
            // The same byte array is verified and then parsed, so the file cannot change between
            // the two steps.
            if (!FirmaAggiornamenti.Verifica(byteManifesto, firma, chiavePubblicaPem))
                return null;
            return ManifestoAggiornamento.Leggi(byteManifesto);
        }

        /// <summary>
        /// Segna un tentativo di installazione per questa versione e restituisce
        /// il conteggio aggiornato. Riscrive sempre il file di stato, quindi un
        /// file corrotto riparte da zero.
        /// </summary>
        public int RegistraTentativo(Version versione)
        {
            // ToString(3) produces the same key as the manifest text for versions that
            // LeggiVersione accepted.
            var numero = versione.ToString(3);
            // A corrupt or missing state file, or one that belongs to another version, reads as 0,
            // so this write starts again at 1.
            var nuovo = LeggiTentativi(numero) + 1;
            Directory.CreateDirectory(Percorso);
            var dati = JsonSerializer.SerializeToUtf8Bytes(new StatoAggiornamento
            {
                Versione = numero, Tentativi = nuovo,
            });
            // Replacing through a temporary file means a crash leaves either the old count or the
            // new one, never a half-written file.
            ScriviAtomico(FileStato, dati);
            return nuovo;
        }

        /// <summary>
        /// Svuota la cartella dopo una applicazione riuscita. I file che non si
        /// possono cancellare vengono lasciati.
        /// </summary>
        public void Svuota()
        {
            // A missing folder means there is nothing to clear; it is not an error.
            if (!Directory.Exists(Percorso))
                return;
            // Only top-level files are removed; any subfolders stay in place.
            foreach (var file in Directory.GetFiles(Percorso))
            {
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
        }

        /// <summary>Salva manifesto, firma e setup già scaricati e verificati.</summary>
        internal void Salva(byte[] manifesto, string firma, ManifestoAggiornamento m, string setupTemporaneo)
        {
            Directory.CreateDirectory(Percorso);
            // Gli installer delle versioni precedenti non servono più.
            foreach (var precedente in Directory.GetFiles(Percorso, "Setup-DorlaTec-*.exe"))
                try { File.Delete(precedente); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            // L'ordine conta perché i file non possono essere scritti in un'operazione unica:
            // setup e firma arrivano prima del manifesto, così un'interruzione a metà lascia
            // file privi di manifesto, che la cache non usa.
            File.Move(setupTemporaneo, Path.Combine(Percorso, m.File), overwrite: true);
            // Written before the manifest: if the old manifest is still present, this new
            // signature no longer matches it, so the cache reports nothing ready.
            ScriviAtomico(FileFirma, Encoding.ASCII.GetBytes(firma.Trim()));
            ScriviAtomico(FileManifesto, manifesto);
            // The state file of the same version is kept, so re-downloading the same release keeps
            // its attempt count.
            var stato = LeggiStato();
            if (stato is not null && stato.Versione != m.Versione)
                // Stato di un'altra versione: i tentativi ripartono da zero.
                File.Delete(FileStato);
        }

        /// <summary>
        /// True solo se il setup su disco è quello nominato dal manifesto <i>appena
        /// verificato</i>: nome, dimensione e SHA-256 esatti.
        /// <para>
        /// La dimensione viene confrontata prima dell'hash: è il controllo meno
        /// costoso ed evita di rileggere un file chiaramente sbagliato per intero.
        /// </para>
        /// </summary>
        internal bool SetupCorrisponde(string setup, ManifestoAggiornamento m)
        {
            // A size mismatch rejects the file without reading it; if the size matches, the whole
            // file is hashed.
            if (!File.Exists(setup) || new FileInfo(setup).Length != m.Dimensione)
                return false;
            using var flusso = File.OpenRead(setup);
            // Lowercase hex matches the form enforced on the manifest's sha256 field, so ordinal
            // string equality is enough.
            return Convert.ToHexStringLower(SHA256.HashData(flusso)) == m.Sha256;
        }

        /// <summary>Percorso del file temporaneo su cui viene scritto il download.</summary>
        internal string NomeTemporaneo() => Path.Combine(Percorso, "download.part");

        private int LeggiTentativi(string versione)
        {
            var stato = LeggiStato();
            // A negative stored count is treated as 0.
            return stato is not null && stato.Versione == versione ? Math.Max(0, stato.Tentativi) : 0;
        }

        private StatoAggiornamento? LeggiStato()
        {
            try
            {
                // A state file containing JSON "null" also comes back as null and counts as no
                // attempts.
                return File.Exists(FileStato)
                    ? JsonSerializer.Deserialize<StatoAggiornamento>(File.ReadAllBytes(FileStato))
                    : null;
            }
            catch (Exception e) when (
                e is JsonException || e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Scrive su un file temporaneo e poi lo sostituisce al file indicato.</summary>
        private static void ScriviAtomico(string file, byte[] contenuto)
        {
            // The temporary file sits in the same folder, so the move is a replacement within the
            // same volume.
            var temporaneo = file + ".tmp";
            File.WriteAllBytes(temporaneo, contenuto);
            File.Move(temporaneo, file, overwrite: true);
        }

        /// <summary>Stato piccolo e di servizio: scritto sempre per intero.</summary>
        private sealed class StatoAggiornamento
        {
            /// <summary>
            /// The three-part version text that the attempt count belongs to.
            /// </summary>
            public string Versione { get; set; } = "";
            public int Tentativi { get; set; }
        }
    }
}
