using System.Globalization;

namespace DorlaTec.Core
{
    /// <summary>
    /// Avanzamento del download di un aggiornamento.
    /// <para>
    /// Le cifre permettono di distinguere una linea lenta da una trasmissione ferma.
    /// </para>
    /// </summary>
    public sealed record AvanzamentoDownload(
        Version Versione,
        long Ricevuti,
        long Totale,
        TimeSpan Trascorso)
    {
        /// <summary>
        /// MB here means MiB (1,048,576 bytes); 524,288,000 bytes prints as "500,0".
        /// </summary>
        const double Mega = 1024.0 * 1024.0;

        /// <summary>Percentuale di quanto è stato scaricato, limitata a 0–100.</summary>
        public double Percentuale => Totale > 0 ? Math.Clamp(100.0 * Ricevuti / Totale, 0, 100) : 0;

        /// <summary>
        /// Byte al secondo, zero nel primo secondo.
        /// <para>
        /// È una media su tutto il tragitto, non la velocità istantanea: un valore basso
        /// su gran parte del pacchetto segnala una trasmissione bloccata.
        /// </para>
        /// </summary>
        public double BytePerSecondo
            => Trascorso.TotalSeconds >= 1 ? Ricevuti / Trascorso.TotalSeconds : 0;

        /// <summary>
        /// Tempo residuo, calcolato a partire da quella media.
        /// <para><b>Assente all'inizio o senza avanzamento</b>: con una velocità zero
        /// non c'è stima possibile.</para>
        /// </summary>
        public TimeSpan? Rimanente
            => BytePerSecondo > 0
                ? TimeSpan.FromSeconds(Math.Max(0, Totale - Ricevuti) / BytePerSecondo)
                : null;

        /// <summary>Formatta un decimale con una cifra dopo la virgola.</summary>
        public static string Decimale(double valore)
            => valore.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Il tempo stimato rimanente in forma discorsiva.
        /// </summary>
        public static string TestoTempo(TimeSpan? tempo)
        {
            // A null estimate means there is no speed yet, so no figure is shown.
            if (tempo is not { } t)
                return "calcolo del tempo rimanente…";
            if (t.TotalSeconds < 60)
                return "meno di un minuto";
            // Rounded up below two hours: 61.2 minutes shows "circa 62 min"; from 120 minutes on,
            // rounded hours are shown, e.g. "circa 2 ore".
            if (t.TotalMinutes < 120)
                return $"circa {(int)Math.Ceiling(t.TotalMinutes)} min";
            return $"circa {(int)Math.Round(t.TotalHours)} ore";
        }

        /// <summary>Riga di avanzamento: percentuale, megabyte, velocità e tempo rimanente.</summary>
        public string Descrizione()
        {
            // The percentage is truncated, so 99.9% shows as 99% until the download completes.
            return $"{(int)Percentuale}% – {Decimale(Ricevuti / Mega)} di {Decimale(Totale / Mega)} MB – "
                + $"{Decimale(BytePerSecondo / Mega)} MB/s – {TestoTempo(Rimanente)}";
        }

        /// <summary>Frase chiusa sull'esito del trasferimento.</summary>
        public string Riepilogo()
        {
            // The minutes are truncated to whole minutes, and Seconds holds only the 0–59
            // remainder: 125 s shows "2 min 5 s".
            return $"{Decimale(Ricevuti / Mega)} MB in {(int)Trascorso.TotalMinutes} min {Trascorso.Seconds} s "
                + $"({Decimale(BytePerSecondo / Mega)} MB/s)";
        }
    }
}
