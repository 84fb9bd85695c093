using System.Security.Cryptography;

namespace DorlaTec.Core
{
    /// <summary>
    /// Verifica della firma dei pacchetti di aggiornamento.
    /// <para>
    /// Nient'altro: nessuna logica di rete, così da restare testabile senza
    /// collegamenti e riusabile identica dall'autore da riga di comando e dal
    /// totem.
    /// </para>
    /// <para>
    /// È il nucleo della catena di fiducia: le firme sono ECDSA su SHA-256,
    /// in formato DER, verificate con la chiave pubblica in formato PEM.
    /// </para>
    /// </summary>
    public static class FirmaAggiornamenti
    {
        /// <summary>
        /// Verifica una firma in Base64 sui dati indicati.
        /// </summary>
        /// <remarks>
        /// Una firma malformata o una chiave non valida equivalgono al rifiuto.</remarks>
        public static bool Verifica(ReadOnlySpan<byte> dati, string firmaBase64, string chiavePubblicaPem)
        {
            try
            {
                // Surrounding whitespace, such as a trailing newline in a .sig file, is removed
                // before decoding; any other non-Base64 text throws FormatException, which counts
                // as a rejection.
                var firma = Convert.FromBase64String(firmaBase64.Trim());
                using var ec = ECDsa.Create();
                // ImportFromPem throws ArgumentException when no usable key is found; that is
                // caught below and returns false.
                ec.ImportFromPem(chiavePubblicaPem);
                // Si accettano soltanto chiavi a 256 bit.
                if (ec.KeySize != 256)
                    return false;
                // The signature is checked as a DER sequence; a raw r||s signature of the same key
                // does not verify.
                return ec.VerifyData(
                    dati,
                    firma,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (Exception e) when (
                e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                // Firma malformata o incompatibile: equivale al rifiuto.
                return false;
            }
        }
    }
}
