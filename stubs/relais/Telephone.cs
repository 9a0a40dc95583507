/*
 * STAND-IN for the phone app, for this machine only. `pair` reads the page's QR payload (or its
 * link), makes a phone key, derives the session key, seals the proof and sends the DemandeAppairage
 * through the relay; on success it keeps the office, the device and the session key in a file.
 * `ask` seals a Requete with that key, sends it, opens the reply and prints its JSON and the
 * matching Synthese* text of the Protocol library.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreDex.Protocol;

namespace GarreDex.Relais;

public static class Telephone
{
    public sealed record Etat(string Relais, string OfficineId, string AppareilId, byte[] CleSession);

    /// <summary>Où le téléphone garde son appairage.</summary>
    public static string Fichier { get; set; } = Path.Combine(Path.GetTempPath(), "garredex-telephone.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    public static async Task<int> ApparierAsync(string relais, string charge, string? compte, TextWriter sortie)
    {
        if ((Appairage.LireQr(charge) ?? Appairage.LireLien(charge)) is not { } carte)
        {
            await sortie.WriteLineAsync(Appairage.LireCode(charge) is null
                ? "Ni code ni QR d'appairage."
                : "Le code seul ne porte pas la clé du poste : donnez la charge du QR (/qr.png de la page).");
            return 2;
        }
        relais = carte.Relais ?? relais;
        using var cle = Appairage.NouvelleCle();
        var cleSession = Appairage.DeriverCleSession(cle, Appairage.ImporterClePublique(carte.ClePubliqueAgent),
            carte.Secret, carte.OfficineId);
        var appareil = "tel-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
        var preuve = JsonSerializer.SerializeToUtf8Bytes(
            new PreuveAppairage(carte.OfficineId, PreuveAppairage.Empreinte(carte.ClePubliqueAgent)), ProtocoleJson.Options);
        var demande = new DemandeAppairage(carte.OfficineId, appareil, "Téléphone de démonstration", Appairage.ExporterClePublique(cle),
            CoffreEnveloppe.Sceller(cleSession, carte.OfficineId, appareil, appareil, Enveloppe.SensRequete, preuve),
            compte is null ? null : CoffreEnveloppe.Sceller(cleSession, carte.OfficineId, appareil,
                DemandeAppairage.CorrelationCompte(appareil), Enveloppe.SensRequete, Encoding.UTF8.GetBytes(compte)));
        using var reponse = await Http.PostAsJsonAsync(relais.TrimEnd('/') + Protocole.Routes.Appairage, demande, ProtocoleJson.Options);
        if (!reponse.IsSuccessStatusCode)
        {
            await sortie.WriteLineAsync(await MotifAsync(reponse));
            return 1;
        }
        var resultat = await reponse.Content.ReadFromJsonAsync<ReponseAppairage>(ProtocoleJson.Options);
        if (resultat is not { Ok: true })
        {
            await sortie.WriteLineAsync($"Appairage refusé : {resultat?.Erreur}");
            return 1;
        }
        await File.WriteAllTextAsync(Fichier, JsonSerializer.Serialize(new Etat(relais, carte.OfficineId, appareil, cleSession), ProtocoleJson.Options));
        await sortie.WriteLineAsync($"Appairé à {resultat.NomPharmacie} (officine {carte.OfficineId}) comme {appareil}.");
        return 0;
    }

    public static async Task<int> DemanderAsync(string relais, string type, string? argument, TextWriter sortie)
    {
        if (!File.Exists(Fichier))
        {
            await sortie.WriteLineAsync("Pas encore appairé : pair QR-PAYLOAD d'abord.");
            return 2;
        }
        var etat = JsonSerializer.Deserialize<Etat>(await File.ReadAllTextAsync(Fichier), ProtocoleJson.Options)!;
        var correlation = Guid.NewGuid().ToString("N");
        var enveloppe = CoffreEnveloppe.Sceller(etat.CleSession, etat.OfficineId, etat.AppareilId, correlation, Enveloppe.SensRequete,
            JsonSerializer.SerializeToUtf8Bytes(new Requete(type, argument, Protocole.Version), ProtocoleJson.Options));
        using var http = await Http.PostAsJsonAsync(etat.Relais.TrimEnd('/') + Protocole.Routes.Requete, enveloppe, ProtocoleJson.Options);
        if (!http.IsSuccessStatusCode)
        {
            await sortie.WriteLineAsync(await MotifAsync(http));
            return 1;
        }
        var scellee = await http.Content.ReadFromJsonAsync<Enveloppe>(ProtocoleJson.Options);
        if (scellee is not { Sens: Enveloppe.SensReponse } || scellee.CorrelationId != correlation
            || CoffreEnveloppe.Ouvrir(etat.CleSession, scellee) is not { } clair)
        {
            await sortie.WriteLineAsync("Réponse qui ne s'ouvre pas avec la clé de cet appareil.");
            return 1;
        }
        var reponse = JsonSerializer.Deserialize<Reponse>(clair, ProtocoleJson.Options)!;
        await sortie.WriteLineAsync(JsonSerializer.Serialize(reponse, new JsonSerializerOptions(ProtocoleJson.Options) { WriteIndented = true }));
        foreach (var conclusion in Syntheses(type, reponse))
            await sortie.WriteLineAsync($"— {conclusion.Titre} : {conclusion.Constat} {conclusion.Recommandation}");
        return reponse.Ok ? 0 : 1;
    }

    private static async Task<string> MotifAsync(HttpResponseMessage reponse)
    {
        string? erreur = null;
        try { erreur = (await reponse.Content.ReadFromJsonAsync<Refus>(ProtocoleJson.Options))?.Erreur; }
        catch (JsonException) { }
        return $"Relais : HTTP {(int)reponse.StatusCode} {erreur}";
    }

    /// <summary>Le texte que l'application montre pour cette réponse.</summary>
    public static IReadOnlyList<Conclusion> Syntheses(string type, Reponse reponse)
    {
        if (!reponse.Ok) return [];
        var aujourdhui = DateOnly.FromDateTime(DateTime.Now);
        return type switch
        {
            "etat-poste" => SyntheseAccueil.Construire(null, null, reponse.Lire<EtatPoste>(), DateTimeOffset.Now),
            "resume-jour" => SyntheseAccueil.Construire(reponse.Lire<ResumeJour>(), null, null, DateTimeOffset.Now),
            "resume-mois" => SyntheseAccueil.Construire(null, reponse.Lire<ResumeMois>(), null, DateTimeOffset.Now),
            "activite" when reponse.Lire<Activite>() is { Mesures: { } mesures } activite
                => SyntheseActivite.Construire(activite, mesures, aujourdhui),
            "alertes" => SyntheseAlertes.Construire(reponse.Lire<AlertesResume>()!),
            "avis-cm" => SyntheseAvisCm.Construire(reponse.Lire<AvisCmDetail>()!, aujourdhui),
            "chercher-beneficiaire" => SyntheseBeneficiaires.Construire(reponse.Lire<ResultatsRecherche>()),
            "rejets-bordereau" => SyntheseBordereau.Construire(reponse.Lire<RejetsBordereau>()),
            "chercher-medicament" => SyntheseCatalogue.Construire(reponse.Lire<ResultatsCatalogue>()),
            "journal-cm" => SyntheseControleMedical.Construire(reponse.Lire<JournalCm>()!),
            "creances" => SyntheseCreances.Construire(reponse.Lire<CreancesResume>()),
            "facture" => SyntheseFacture.Construire(reponse.Lire<FactureChifa>()),
            "fiche-medicament" => SyntheseMedicament.Construire(reponse.Lire<FicheMedicament>()),
            "journal-factures" => SyntheseOrdonnances.Construire(reponse.Lire<JournalFactures>(), aujourdhui),
            "prescripteurs" => SyntheseOrigine.Construire(reponse.Lire<ResumeOrigine>()),
            "fiche-patient" => SynthesePatient.Construire(reponse.Lire<FichePatient>(), aujourdhui),
            "renouvellements" => SyntheseRenouvellements.Construire(reponse.Lire<ResumeRenouvellements>()!),
            _ => [],
        };
    }
}
