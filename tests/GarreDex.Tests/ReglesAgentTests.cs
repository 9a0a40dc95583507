/*
 * Unit-checks three agent rules. Update manifests are accepted only when signed by a trusted ECDSA
 * key and naming the expected product. CHIFA secret envelopes open only with a valid portal RSA
 * signature over the same version. TraiteurRequetes answers Ok false to missing or malformed
 * arguments.
 */
using System.Security.Cryptography;
using System.Text;
using GarreDex.Agent;
using GarreDex.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace GarreDex.Tests;

public class ReglesAgentTests
{
    [Fact]
    public void FormatMiseAJour_ne_rend_qu_un_manifeste_signe_par_une_cle_de_confiance()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The trust list holds the base64 SubjectPublicKeyInfo of the new key, the same form in
        // which Verifier receives ClesDeConfiance.
        string[] confiance = [Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo())];
        var manifeste = new ManifesteMiseAJour(FormatMiseAJour.Produit, "2.1.0", FormatMiseAJour.NomInstalleur("2.1.0"),
            Convert.ToHexStringLower(SHA256.HashData([1])), 1, DateTimeOffset.Now);
        var signe = FormatMiseAJour.Signer(manifeste, cle);
        Assert.Equal("2.1.0", FormatMiseAJour.Verifier(FormatMiseAJour.Serialiser(signe), confiance, out _)!.Version);

        // The built-in trusted keys do not include the test key, so the same envelope is refused
        // for its signature.
        Assert.Null(FormatMiseAJour.Verifier(FormatMiseAJour.Serialiser(signe), FormatMiseAJour.ClesDeConfiance, out var raison));
        Assert.Equal("signature refusée", raison);
        // JSON with only the manifeste field and no signature is rejected as incomplete.
        Assert.Null(FormatMiseAJour.Verifier($"{{\"manifeste\":\"{signe.Manifeste}\"}}", confiance, out raison));
        Assert.Equal("enveloppe incomplète", raison);
        // A validly signed manifest for another product is still refused, so a valid signature
        // alone is not enough.
        var autre = FormatMiseAJour.Signer(manifeste with { Produit = "Autre" }, cle);
        Assert.Null(FormatMiseAJour.Verifier(FormatMiseAJour.Serialiser(autre), confiance, out raison));
        Assert.Equal("produit inattendu : Autre", raison);
    }

    [Fact]
    public void EnveloppeSecretChifa_n_ouvre_que_ce_que_le_portail_a_signe()
    {
        using var portail = RSA.Create(2048);
        // The password is encrypted with OAEP-SHA256 to the agent key, and the portal signs
        // MessageSigne over the version, the agent's public key and the ciphertext, using PKCS#1
        // with SHA-256.
        using var agent = RSA.Create(EnveloppeSecretChifa.TailleCle);
        var chiffre = Convert.ToBase64String(agent.Encrypt(Encoding.UTF8.GetBytes("secret"), RSAEncryptionPadding.OaepSHA256));
        string Signer(int version) => Convert.ToBase64String(portail.SignData(
            EnveloppeSecretChifa.MessageSigne(version, agent.ExportSubjectPublicKeyInfo(), chiffre), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        Assert.True(EnveloppeSecretChifa.TenterOuvrir(agent, 2, chiffre, Signer(2), out var motDePasse, out _, portail.ToXmlString(false)));
        Assert.Equal("secret", motDePasse);
        // Version 3 with a signature made for version 2 fails, which shows the version is part of
        // what is signed; the password comes back null.
        Assert.False(EnveloppeSecretChifa.TenterOuvrir(agent, 3, chiffre, Signer(2), out motDePasse, out var erreur, portail.ToXmlString(false)));
        Assert.Equal(("signature du portail invalide", null), (erreur, motDePasse));
        // Without the portal-key argument the call fails, because the default key is not this
        // test's portal key.
        Assert.False(EnveloppeSecretChifa.TenterOuvrir(agent, 2, chiffre, Signer(2), out _, out erreur));
        // Version 0 is refused even though its signature matches.
        Assert.False(EnveloppeSecretChifa.TenterOuvrir(agent, 0, chiffre, Signer(0), out _, out erreur, portail.ToXmlString(false)));
        Assert.Equal("version invalide", erreur);
    }

    [Fact]
    public async Task TraiteurRequetes_refuse_les_arguments_manquants_ou_faux()
    {
        await using var services = Poste.Services();
        var traiteur = services.GetRequiredService<TraiteurRequetes>();
        // Each pair is blank, missing, has the wrong number of | parts, or names an unknown
        // invoice.
        foreach (var (type, argument) in new (string, string?)[] { ("facture", " "), ("avis-cm", null), ("rejets-bordereau", ""),
                     ("fiche-medicament", null), ("fiche-patient", "1|2|3"), ("enregistrer-telephone", "900000000011"),
                     ("fiche-patient", " |00"), ("facture", "F99999") })
            Assert.False((await traiteur.TraiterAsync(new Requete(type, argument, 1), default)).Ok, $"{type} {argument}");
        // A number of only "12" is refused with an Erreur message instead of being stored.
        var numero = await traiteur.TraiterAsync(new Requete("enregistrer-telephone", "900000000011|00|12", 1), default);
        Assert.False(numero.Ok);
        Assert.NotNull(numero.Erreur);
    }
}
