/*
 * Pure checks of ReglesAlertes at the fixed instant Maintenant, so the keys built from the day or
 * month and the age thresholds do not depend on the clock. They cover the credit-age levels,
 * database exposure, an unsaved directory, ordering by severity then recency, medical-control
 * decisions, and untransmitted shortages.
 */
using GarreDex.Protocol;

namespace GarreDex.Tests;

public class ReglesAlertesTests
{
    private static readonly DateTimeOffset Maintenant = new(2026, 12, 24, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CreanceAgee_prend_le_plus_haut_palier_franchi_et_devient_critique_a_180_jours()
    {
        // 89 days is below the first level and an unknown age gives no alert; 120 days reaches
        // level 90 with "attention", and 400 days reaches level 365 with "critique".
        Assert.Null(ReglesAlertes.CreanceAgee("B1", 89, 100m, Maintenant));
        Assert.Null(ReglesAlertes.CreanceAgee("B1", null, 100m, Maintenant));
        var a90 = ReglesAlertes.CreanceAgee("B1", 120, 100m, Maintenant)!;
        Assert.Equal(("creance-agee:B1:90", "attention", "B1"), (a90.Cle, a90.Gravite, a90.Argument));
        var a365 = ReglesAlertes.CreanceAgee("B1", 400, 100m, Maintenant)!;
        Assert.Equal(("creance-agee:B1:365", "critique"), (a365.Cle, a365.Gravite));
    }

    [Fact]
    public void BaseOuverte_ne_parle_que_d_une_base_ouverte_au_reseau()
    {
        // A database open only locally gives no alert; for a network-open one, the detail quotes
        // the rule line trimmed and set between guillemets.
        Assert.Null(ReglesAlertes.BaseOuverte(OuvertureBase.OuverteEnLocal, "host all all 127.0.0.1/32 trust", Maintenant));
        var alerte = ReglesAlertes.BaseOuverte(OuvertureBase.OuverteAuReseau, " host all all 0.0.0.0/0 trust ", Maintenant)!;
        Assert.Equal(TypesAlerte.BaseOuverte, alerte.Type);
        Assert.Contains("« host all all 0.0.0.0/0 trust »", alerte.Detail);
    }

    [Fact]
    public void AnnuaireNonSauvegarde_tourne_chaque_mois_sans_sauvegarde_et_suit_les_paliers_sinon()
    {
        var jour = new DateOnly(2026, 12, 24);
        // An empty directory gives no alert, while a never-saved one gets a "jamais" key with the
        // month of the given day, so a new alert is raised each month.
        Assert.Null(ReglesAlertes.AnnuaireNonSauvegarde(0, null, jour, Maintenant));
        Assert.Equal("annuaire-non-sauvegarde:jamais:2026-12",
            ReglesAlertes.AnnuaireNonSauvegarde(3, null, jour, Maintenant)!.Cle);
        // A save 30 days old gives no alert, and one 200 days old is critical.
        Assert.Null(ReglesAlertes.AnnuaireNonSauvegarde(3, jour.AddDays(-30), jour, Maintenant));
        Assert.Equal("critique", ReglesAlertes.AnnuaireNonSauvegarde(3, jour.AddDays(-200), jour, Maintenant)!.Gravite);
    }

    [Fact]
    public void Ordonner_met_le_plus_grave_puis_le_plus_recent_en_tete()
    {
        var info = ReglesAlertes.BordereauPaye("B2", 10m, Maintenant.AddHours(1));
        var ancienne = ReglesAlertes.CreanceAgee("B3", 200, 10m, Maintenant.AddHours(-1))!;
        var recente = ReglesAlertes.CreanceAgee("B4", 200, 10m, Maintenant)!;
        // Both 200-day credits are critical, so they come before the info alert even though it is
        // the newest, and the more recent of the two comes first.
        var ordre = ReglesAlertes.Ordonner([info, ancienne, recente]);
        Assert.Equal(["creance-agee:B4:180", "creance-agee:B3:180", "bordereau-paye:B2"], ordre.Select(a => a.Cle));
    }

    [Fact]
    public void AvisControleMedical_alerte_sur_une_convocation_et_pas_sur_une_decision_inconnue()
    {
        Assert.Equal("Le contrôle médical convoque un assuré",
            ReglesAlertes.AvisControleMedical("F1", DecisionControleMedical.Depuis(4), null, Maintenant)!.Titre);
        Assert.Null(ReglesAlertes.AvisControleMedical("F1", DecisionControleMedical.Depuis(9), null, Maintenant));
    }

    [Fact]
    public void RuptureNonTransmise_attend_deux_jours()
    {
        var jour = new DateOnly(2026, 12, 20);
        // One day is too soon, and a blank medicine gives nothing even after 5 days; at 2 days the
        // key ends with the day as unseparated year, month and day digits.
        Assert.Null(ReglesAlertes.RuptureNonTransmise("M1", jour, 1, Maintenant));
        Assert.Null(ReglesAlertes.RuptureNonTransmise(" ", jour, 5, Maintenant));
        Assert.Equal("rupture-non-transmise:M1:20261220", ReglesAlertes.RuptureNonTransmise("M1", jour, 2, Maintenant)!.Cle);
    }
}
