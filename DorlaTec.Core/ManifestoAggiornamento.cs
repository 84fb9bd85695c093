using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DorlaTec.Core
{
    /// <summary>
    /// Il manifesto firmato pubblicato accanto all'installer.
    /// <para>
    /// Leggerlo è la parte finale della catena di fiducia: la firma viene
    /// prima e dev'essere già stata verificata.
    /// </para>
    /// <para>
    /// Ogni campo è ristretto a un <i>insieme che il totem sa gestire</i>,
    /// e non soltanto a una forma dichiarata.
    /// <b><c>file</c></b> dev'essere <i>esattamente</i> il nome che
    /// corrisponde alla versione dichiarata.
    /// <b><c>sha256</c></b> dev'essere in minuscolo come lo produce il
    /// totem, perché l'impronta viene confrontata come stringa.
    /// <b><c>dimensione</c></b> è il limite oltre il quale il download si
    /// interrompe: senza un tetto un download errato potrebbe riempire
    /// l'unità.
    /// <b><c>versione</c></b> è limitata alla forma di una versione vera
    /// (tre numeri).
    /// I campi non noti vengono ignorati.
    /// </para>
    /// </summary>
    public sealed class ManifestoAggiornamento
    {
        /// <summary>
        /// Il prodotto che un manifesto deve dichiarare per essere accettato.
        /// <para>
        /// Questo campo impedisce che un pacchetto firmato per un prodotto
        /// diventi un aggiornamento di un altro, sebbene la firma sia valida.
        /// </para>
        /// </summary>
        public const string ProdottoAtteso = "DorlaTec";

        /// <summary>
        /// L'installer più grande che il totem accetta, in byte. La dimensione del file
        /// viene dichiarata nel manifesto firmato, non nei mezzi di trasmissione.
        /// </summary>
        public const long DimensioneMassima = 500L * 1_048_576;

        /// <summary>
        /// Il nome dell'installer, dichiarato <i>esattamente</i> così: la forma è
        /// ristretta a quella della pubblicazione.
        /// </summary>
        private static readonly Regex NomeFile = new(
            @"^Setup-DorlaTec-\d{1,5}\.\d{1,5}\.\d{1,5}\.exe$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// L'impronta, in minuscolo: <see cref="System.Convert.ToHexStringLower"/>
        /// è l'unica forma che il totem produce, e il confronto avviene per stringa.
        /// </summary>
        private static readonly Regex Impronta = new(
            "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>Prodotto dichiarato dal pubblicatore: sempre <see cref="ProdottoAtteso"/>.</summary>
        [JsonPropertyName("prodotto")] public string Prodotto { get; set; } = "";

        /// <summary>Versione; forma rigorosa (<c>maggiore.minore.patch</c>).</summary>
        [JsonPropertyName("versione")] public string Versione { get; set; } = "";

        /// <summary>
        /// La dimensione dell'installer in byte. In un campo a sé — non nel nome — perché
        /// è ciò che il totem usa per dichiarare un download concluso o troncato.
        /// </summary>
        [JsonPropertyName("dimensione")] public long Dimensione { get; set; }

        /// <summary>
        /// Data di pubblicazione, informativa: il totem non la usa.
        /// </summary>
        [JsonPropertyName("pubblicato")] public string? Pubblicato { get; set; }

        /// <summary>
        /// Nome dell'installer alla radice del canale.
        /// <para>
        /// Il totem compone l'indirizzo unendo questo nome al canale: accettarne
        /// uno libero significherebbe scaricare un file firmato ma scelto da chi
        /// ha modificato quel canale.
        /// </para>
        /// </summary>
        [JsonPropertyName("file")] public string File { get; set; } = "";

        /// <summary>
        /// Impronta SHA-256 dell'installer, da confrontare prima di eseguirlo.
        /// </summary>
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";

        /// <summary>
        /// La versione di <see cref="Versione"/>, tenuta fuori dalla deserializzazione:
        /// viene valorizzata solo da <see cref="Leggi"/>, dopo i controlli.
        /// </summary>
        [JsonIgnore]
        public Version VersioneLetta { get; private set; } = new(0, 0, 0);

        /// <summary>
        /// Legge un manifesto e ne rifiuta i campi fuori dall'insieme gestito.
        /// Restituisce <c>null</c> se il contenuto non è valido.
        /// </summary>
        public static ManifestoAggiornamento? Leggi(ReadOnlySpan<byte> json)
        {
            // Stays null when the JSON literal is "null"; the check below then rejects it.
            ManifestoAggiornamento? m;
            try
            {
                // Unknown fields are ignored; fields that are missing keep their defaults (empty
                // strings, zero size), which the checks below reject.
                m = System.Text.Json.JsonSerializer.Deserialize<ManifestoAggiornamento>(json);
            }
            catch (System.Text.Json.JsonException)
            {
                // Malformed JSON or a type mismatch, such as a string in "dimensione", is a
                // rejection and not an exception for the caller.
                return null;
            }

            // The regex only checks the shape of the name; the equality check further down ties it
            // to the declared version, so "1.2.3" must name exactly Setup-DorlaTec-1.2.3.exe.
            // Size must fall in 1..DimensioneMassima, where 500 MiB is 524,288,000 bytes.
            if (m is null || m.Prodotto != ProdottoAtteso
                          || PoliticaAggiornamenti.LeggiVersione(m.Versione) is not { } v
                || !NomeFile.IsMatch(m.File)
                || m.File != "Setup-DorlaTec-" + m.Versione + ".exe"
                || !Impronta.IsMatch(m.Sha256)
                || m.Dimensione <= 0
                || m.Dimensione > DimensioneMassima)
                return null;

            // Set only after every check has passed, so a manifest returned by Leggi never carries
            // the default 0.0.0.
            m.VersioneLetta = v;
            return m;
        }
    }
}
