/*
 * Keeps the agent's secrets in files encrypted with DPAPI under machine scope and a fixed extra
 * entropy. Writes go through a temporary file that is then renamed over the target. Reads return
 * null on a missing, undecryptable or unreadable file, so callers treat all of these as "no
 * secret". The text helpers wrap the byte versions with UTF-8. The key loader imports the stored
 * PKCS#8 private key, or creates, stores and returns a new one.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Conserve les secrets de l'agent (jeton d'appairage, clé d'appairage, id de la pharmacie), protégés par DPAPI
/// machine sous une entropie propre à l'application.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MagasinSecret
{
    /// <remarks>
    /// Protection au repos contre un appel DPAPI par un autre logiciel de la même machine, pas contre un administrateur.
    /// </remarks>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("GarreDex/v1/agent");

    /// <summary>
    /// Atomique par renommage à partir d'un .tmp du même dossier : un fichier tronqué ne doit pas devenir l'état de
    /// l'agent.
    /// </summary>
    public static void Ecrire(string chemin, byte[] clair)
    {
        CheminsAgent.Assurer();
        // With LocalMachine scope, the file decrypts only on this machine, and only with the same
        // entropy.
        var protege = ProtectedData.Protect(clair, Entropie, DataProtectionScope.LocalMachine);
        var tmp = chemin + ".tmp";
        File.WriteAllBytes(tmp, protege);
        // Overwrite is true, so an existing secret is replaced in one rename.
        File.Move(tmp, chemin, true);
    }

    /// <summary>
    /// <c>null</c> si le fichier n'existe pas, s'il ne se déchiffre pas (autre machine, fichier tronqué ou corrompu)
    /// ou s'il ne se lit pas du tout (verrou tenu, accès refusé).
    /// </summary>
    public static byte[] Lire(string chemin)
    {
        try
        {
            if (!File.Exists(chemin))
                return null;
            // Changing Entropie makes every existing file fail to decrypt, so it reads as null.
            return ProtectedData.Unprotect(File.ReadAllBytes(chemin), Entropie, DataProtectionScope.LocalMachine);
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;   // déchiffrement rejeté ou fichier illisible
        }
    }

    public static void EcrireTexte(string chemin, string valeur) => Ecrire(chemin, Encoding.UTF8.GetBytes(valeur));

    public static string LireTexte(string chemin)
    {
        var brut = Lire(chemin);
        // A null from Lire passes through as null instead of being decoded.
        return brut == null ? null : Encoding.UTF8.GetString(brut);
    }

    /// <summary>
    /// Clé ECDH de l'agent pour l'appairage : relue du magasin, ou créée et conservée si elle manque ou ne se relit pas.
    /// </summary>
    public static ECDiffieHellman ChargerOuCreerCleAgent()
    {
        // Null here, because the key is missing or unreadable, leads straight to creating a new
        // key.
        var ancienne = Lire(CheminsAgent.CleAgent);
        if (ancienne != null)
        {
            // Clé enregistrée mais inimportable : on en crée une nouvelle.
            try
            {
                var cle = ECDiffieHellman.Create();
                cle.ImportPkcs8PrivateKey(ancienne, out _);
                return cle;
            }
            catch (CryptographicException)
            {
            }
            finally
            {
                // The decrypted key bytes are zeroed whether the import succeeded or failed.
                CryptographicOperations.ZeroMemory(ancienne);
            }
        }
        var nouvelle = Appairage.NouvelleCle();
        var pkcs8 = nouvelle.ExportPkcs8PrivateKey();
        try
        {
            // Saving the new key replaces whatever was stored at CleAgent, including a file that
            // could not be imported.
            Ecrire(CheminsAgent.CleAgent, pkcs8);
        }
        finally
        {
            // efface la copie en clair de la clé privée
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        // The returned key is the same object whose bytes were saved, so its public key matches
        // the stored file.
        return nouvelle;
    }
}
