using System.Text.RegularExpressions;

namespace DorlaTec.Core
{
    /// <summary>
    /// La politica degli aggiornamenti, <b>il contratto che totem e autore condividono</b>.
    /// <para>
    /// Indirizzo del server, canali e tempistica delle verifiche del totem vivono qui — non in
    /// uno dei due programmi — così che quel che l'autore pubblica e quel che il totem si aspetta
    /// non possano smettere di corrispondersi.
    /// </para>
    /// </summary>
    public static class PoliticaAggiornamenti
    {
        /// <summary>Dove l'autore pubblica gli aggiornamenti.</summary>
        public const string IndirizzoServer = "https://aggiornamenti.example/totem/";

        /// <summary>Limite di tentativi automatici per una stessa versione prima di aspettare l'autore.</summary>
        public const int TentativiAutomaticiMassimi = 2;

        /// <summary>
        /// Forma di un canale — una cartella sotto <c>totem/</c> del server.
        /// </summary>
        private static readonly Regex Canale = new("^[a-z0-9-]{1,32}$", RegexOptions.CultureInvariant);

        /// <summary>Un canale è una cartella del server, dunque solo minuscole, cifre e trattini.</summary>
        public static bool CanaleValido(string? canale)
            => canale is not null && Canale.IsMatch(canale);

        /// <summary>Indirizzo del canale indicato. Eccezione se il nome non è valido.</summary>
        public static Uri IndirizzoCanale(string canale)
        {
            // The check runs before concatenation, so no "..", "/" or uppercase text can reach the
            // URL path.
            if (!CanaleValido(canale))
                throw new ArgumentException("Canale aggiornamenti non valido.", nameof(canale));
            // The trailing slash keeps relative names such as the installer file under the channel
            // folder when they are resolved against this Uri.
            return new Uri(IndirizzoServer + canale + "/");
        }

        /// <summary>
        /// Legge una versione testuale.
        /// <para>
        /// Solo tre numeri: <see cref="Version.Parse(string)"/> accetterebbe anche
        /// forme a due o quattro numeri.
        /// </para>
        /// </summary>
        public static Version? LeggiVersione(string? testo)
        {
            if (string.IsNullOrEmpty(testo)
                || !Regex.IsMatch(testo, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$", RegexOptions.CultureInvariant))
                return null;
            return Version.TryParse(testo, out var v) ? v : null;
        }

        /// <summary>
        /// True se la versione disponibile è davvero più recente.
        /// <para>
        /// Il confronto usa soltanto maggiore, minore e patch: il quarto numero
        /// (revisione) viene ignorato.
        /// </para>
        /// </summary>
        public static bool EPiuRecente(Version disponibile, Version installata)
            => Normalizza(disponibile) > Normalizza(installata);

        /// <summary>
        /// Porta a zero un <c>Build</c> negativo (una versione con due soli numeri lo ha a
        /// <c>-1</c>) e scarta la revisione prima di confrontare.
        /// </summary>
        private static Version Normalizza(Version v)
            => new(v.Major, v.Minor, Math.Max(0, v.Build));

        /// <summary>
        /// Quanto attendere dopo l'avvio prima del primo controllo: tra 2 e 12
        /// minuti, a caso. Se viene acceso tutto il parco nello stesso momento
        /// (ad esempio al ripristino della corrente), una partenza ritardata
        /// appiattisce il picco di richieste al server.
        /// </summary>
        public static TimeSpan AttesaDopoAvvio(double casuale)
            => TimeSpan.FromMinutes(2) + TimeSpan.FromMinutes(10 * Math.Clamp(casuale, 0.0, 1.0));

        /// <summary>
        /// Ore in cui il totem verifica la disponibilità di aggiornamenti: tre
        /// controlli al giorno.
        /// </summary>
        public static readonly int[] OreControllo = { 9, 13, 17 };

        /// <summary>
        /// Ritardo massimo aggiunto a ciascun totem rispetto all'ora di controllo,
        /// sorteggiato fra 0 e <see cref="RitardoMassimo"/>: senza di esso le verifiche
        /// di un parco partirebbero tutte nello stesso istante.
        /// </summary>
        public static readonly TimeSpan RitardoMassimo = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Istante del prossimo controllo, scelto fra quelli in <see cref="OreControllo"/>.
        /// </summary>
        /// <remarks>Se le ore di oggi sono passate, il prossimo è la prima di domani.</remarks>
        public static DateTime ProssimoControllo(DateTime adesso, double casuale)
        {
            // Un solo sorteggio per il ritardo, qualunque sia l'ora scelta.
            var ritardo = TimeSpan.FromTicks((long)(RitardoMassimo.Ticks * Math.Clamp(casuale, 0.0, 1.0)));
            // With today's and tomorrow's hours both scanned, a later hour is always found in this
            // loop; for example, at 18:00 the next check is tomorrow at 9:00 plus the delay.
            for (int giorno = 0; giorno <= 1; giorno++)
                foreach (var ora in OreControllo)
                {
                    var candidato = adesso.Date.AddDays(giorno).AddHours(ora);
                    if (candidato > adesso)
                        return candidato + ritardo;
                }
            // The loop always returns first, because tomorrow's hours lie after any time today, so
            // this line is never reached.
            return adesso.Date.AddDays(2).AddHours(OreControllo[0]) + ritardo;
        }
    }
}
