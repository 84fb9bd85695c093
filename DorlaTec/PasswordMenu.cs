using System.Security.Cryptography;
using System.Text;
using DorlaTec.Core;

namespace DorlaTec;

/// <summary>La password delle voci protette del menu. Il programma ne tiene solo l'impronta.</summary>
internal static class PasswordMenu
{
    /// <summary>SHA-256 della password, in esadecimale minuscolo.</summary>
    private const string Impronta = "196c554d8c0960c22a34fe3f1df180a10b2d6e861f7beae47163717aed2cea50";

    public static bool Corretta(string password) =>
        Impostazioni.PasswordMenuValida(password)
        && Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password))) == Impronta;
}
