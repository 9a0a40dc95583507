/*
 * Unit tests that call the protocol's static rules directly with hand-built inputs and check their
 * verdicts, round trips and refusals. The tests share no state and can run in any order.
 * Cryptographic keys come from RandomNumberGenerator, so only round trips and refusals are
 * asserted, never exact bytes.
 */
using System.Security.Cryptography;
using System.Text;
using GarreDex.Protocol;

namespace GarreDex.Tests;

public class ReglesProtocoleTests
{
    [Fact]
    public void AnalysePgHba_retient_la_pire_ligne_sans_mot_de_passe()
    {
        // Comment and blank lines give Inconnue rather than Protegee, so Protegee needs at least
        // one real line.
        Assert.Equal(OuvertureBase.Inconnue, AnalysePgHba.Analyser(["# rien", ""]).Ouverture);
        Assert.Equal(OuvertureBase.Protegee, AnalysePgHba.Analyser(["host all all 0.0.0.0/0 md5"]).Ouverture);
        Assert.Equal(OuvertureBase.OuverteEnLocal, AnalysePgHba.Analyser(["host all all 127.0.0.1/32 trust"]).Ouverture);
        // Among several lines the verdict keeps the worst one: network-wide trust outranks local
        // trust, and Ligne returns that exact line.
        var verdict = AnalysePgHba.Analyser(["local all all trust", "host all all 0.0.0.0/0 trust", "host all all ::1/128 md5"]);
        Assert.Equal((OuvertureBase.OuverteAuReseau, "host all all 0.0.0.0/0 trust"), (verdict.Ouverture, verdict.Ligne));
        // A trailing comment or extra options after the method must not hide a trust method.
        Assert.Equal(OuvertureBase.OuverteAuReseau, AnalysePgHba.Analyser(["host all all 0.0.0.0/0 trust # essai"]).Ouverture);
        Assert.Equal(OuvertureBase.OuverteAuReseau, AnalysePgHba.Analyser(["hostssl all all 0.0.0.0/0 trust clientcert=verify-full"]).Ouverture);
    }

    [Fact]
    public void RelaisDeConfiance_n_accepte_que_le_domaine_en_https_ou_la_boucle_locale()
    {
        Assert.True(RelaisDeConfiance.EstAutorise(RelaisDeConfiance.UrlParDefaut));
        Assert.True(RelaisDeConfiance.EstAutorise("http://127.0.0.1:5080"));
        // Plain http is refused even for a subdomain of the trusted domain; only the loopback
        // address may use http.
        Assert.False(RelaisDeConfiance.EstAutorise("http://relais." + RelaisDeConfiance.Domaine));
        // The trusted domain used as a prefix of another host is refused, so the host must end
        // with the domain.
        Assert.False(RelaisDeConfiance.EstAutorise("https://" + RelaisDeConfiance.Domaine + ".autre.example"));
        Assert.False(RelaisDeConfiance.EstAutorise(" "));
    }

    [Fact]
    public void NumeroTelephone_ramene_l_indicatif_au_numero_national()
    {
        // Both international prefix forms and inner spaces reduce to the same national number.
        Assert.Equal("0555123456", NumeroTelephone.Normaliser("+213 555 12 34 56"));
        Assert.Equal("0555123456", NumeroTelephone.Normaliser("00213555123456"));
        Assert.Equal("021123456", NumeroTelephone.Normaliser("021 12 34 56"));
        // Inputs that cannot be normalised give null rather than a partial number.
        Assert.Null(NumeroTelephone.Normaliser("0055512345"));
        Assert.Null(NumeroTelephone.Normaliser("12"));
    }

    [Fact]
    public void Appairage_relit_son_code_et_son_QR_et_refuse_le_reste()
    {
        var officine = Appairage.NouvelOfficineId();
        var secret = Appairage.NouveauSecret();
        // Composing then reading a code returns the same officine and secret as a tuple.
        Assert.Equal((officine, secret), Appairage.LireCode(Appairage.ComposerCode(officine, secret)));
        Assert.Null(Appairage.LireCode("ABC"));
        using var cle = Appairage.NouvelleCle();
        var carte = Appairage.LireQr(Appairage.ComposerQr(officine, secret, Appairage.ExporterClePublique(cle)));
        Assert.Equal(officine, carte!.OfficineId);
        Assert.Null(Appairage.LireQr("{\"version\":2}"));
        // Re-serialises the parsed card with only Relais changed, using the protocol's JSON
        // options, so the other checks in LireQr still pass.
        string Qr(string relais) => System.Text.Json.JsonSerializer.Serialize(carte with { Relais = relais }, ProtocoleJson.Options);
        // A relay outside the allow-list clears Relais to null instead of refusing the whole card.
        Assert.Null(Appairage.LireQr(Qr("https://relais.autre.example"))!.Relais);
        // A trailing slash on an allowed relay is trimmed.
        Assert.Equal("http://127.0.0.1:5080", Appairage.LireQr(Qr("http://127.0.0.1:5080/"))!.Relais);
    }

    [Fact]
    public void Rapprochement_sans_aucun_numero_commun_ne_se_dit_pas_correle()
    {
        // No expected invoice number matches a payment, so even with journalPublie true the result
        // is not marked published and the summary is empty.
        var rejets = RapprochementBordereau.Rapprocher("B1", [new FactureAttendue("F1", null, 100m, 0m)], [new PaiementCnas("F9", 100m)], journalPublie: true);
        Assert.False(rejets.JournalPublie);
        Assert.Empty(SyntheseBordereau.Construire(rejets));
    }

    [Fact]
    public void SyntheseAvisCm_sans_en_tete_ne_conclut_rien()
        => Assert.Empty(SyntheseAvisCm.Construire(new AvisCmDetail(null!, [new LigneAvisCm("1", "DOLIPRANE", 1, 0, 1, 10m, 10m, "L1")], "motif"), new DateOnly(2026, 12, 25)));

    [Fact]
    public void CoffreEnveloppe_ne_rouvre_pas_une_enveloppe_alteree()
    {
        var cle = RandomNumberGenerator.GetBytes(32);
        var enveloppe = CoffreEnveloppe.Sceller(cle, "O", "A", "c1", Enveloppe.SensRequete, Encoding.UTF8.GetBytes("ping"));
        Assert.Equal("ping", Encoding.UTF8.GetString(CoffreEnveloppe.Ouvrir(cle, enveloppe)!));
        // Changing only CorrelationId makes Ouvrir return null, so the id is bound into the seal.
        // A wrong key also gives null rather than throwing.
        Assert.Null(CoffreEnveloppe.Ouvrir(cle, enveloppe with { CorrelationId = "c2" }));
        Assert.Null(CoffreEnveloppe.Ouvrir(RandomNumberGenerator.GetBytes(32), enveloppe));
    }
}
