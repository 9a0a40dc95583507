/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), built into the agent
 * off Windows only. It seals with AES-GCM under a 32-byte key kept in the agent's secure folder
 * (dpapi-stand-in.key, made on first use); the entropy is the associated data. A file sealed on
 * another machine or with other entropy does not open (CryptographicException), as with DPAPI.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly object Verrou = new();

    static byte[] Cle()
    {
        lock (Verrou)
        {
            GarreDex.Agent.CheminsAgent.Assurer();
            var chemin = Path.Combine(GarreDex.Agent.CheminsAgent.Secure, "dpapi-stand-in.key");
            if (File.Exists(chemin)) return File.ReadAllBytes(chemin);
            var cle = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(chemin, cle);
            return cle;
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var resultat = new byte[12 + 16 + userData.Length];
        using var aes = new AesGcm(Cle(), 16);
        aes.Encrypt(nonce, userData, resultat.AsSpan(28), resultat.AsSpan(12, 16), optionalEntropy);
        nonce.CopyTo(resultat, 0);
        return resultat;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Donnée protégée tronquée.");
        var clair = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Cle(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), clair, optionalEntropy);
        return clair;
    }
}
