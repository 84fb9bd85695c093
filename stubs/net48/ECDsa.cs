// Sostituto per net48 (il programma sotto Mono): l'ECDsa di Mono lancia NotImplementedException e net48 non ha
// ImportFromPem né DSASignatureFormat. La verifica ECDSA di FirmaAggiornamenti passa qui a BouncyCastle.Cryptography,
// con gli stessi membri che la chiamano. Compilato solo nella build net48 della libreria.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DorlaTec.Core;

/// <summary>Formato della firma: solo quello che il totem usa.</summary>
public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

/// <summary>Verifica ECDSA con una chiave pubblica PEM, fatta da BouncyCastle.</summary>
internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? _chiave;

    public static ECDsa Create() => new();

    public int KeySize => _chiave?.Parameters.Curve.FieldSize ?? 0;

    /// <exception cref="ArgumentException">nessuna chiave pubblica EC nel testo</exception>
    public void ImportFromPem(string pem)
    {
        try
        {
            using var lettore = new StringReader(pem);
            _chiave = new PemReader(lettore).ReadObject() as ECPublicKeyParameters;
        }
        catch (Exception e) when (e is IOException or PemException or InvalidCastException)
        {
            _chiave = null;
        }
        if (_chiave is null)
            throw new ArgumentException("Nessuna chiave pubblica EC nel testo PEM.", nameof(pem));
    }

    public bool VerifyData(ReadOnlySpan<byte> dati, byte[] firma, HashAlgorithmName hash, DSASignatureFormat formato)
    {
        if (_chiave is null || hash != HashAlgorithmName.SHA256 || formato != DSASignatureFormat.Rfc3279DerSequence)
            throw new CryptographicException("Chiave, hash o formato non gestiti.");
        var verifica = SignerUtilities.GetSigner("SHA-256withECDSA");
        verifica.Init(false, _chiave);
        verifica.BlockUpdate(dati.ToArray(), 0, dati.Length);
        try
        {
            return verifica.VerifySignature(firma);
        }
        catch (Exception e) when (e is ArgumentException or IOException or InvalidCastException)
        {
            // Una firma che non è una sequenza DER non verifica.
            return false;
        }
    }

    public void Dispose()
    {
    }
}
