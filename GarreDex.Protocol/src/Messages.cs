/*
 * The messages of the link: a request, its reply with the data as JSON, an alert and the alert
 * summary, the CNAS payment journal, and the JSON options both ends share.
 */
using System.Text.Json;

namespace GarreDex.Protocol
{
    /// <summary>Les options JSON communes aux deux côtés du lien.</summary>
    public static class ProtocoleJson
    {
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    }

    /// <summary>Une requête du téléphone : son type (TypesRequete), son argument, la version du protocole.</summary>
    public sealed record Requete(string Type, string? Argument, int Version);

    /// <summary>La réponse de l'agent : un succès porte ses données en JSON, un échec son message.</summary>
    public sealed record Reponse(bool Ok, string? Erreur, JsonElement? Donnees)
    {
        public static Reponse Succes(object? donnees)
            => new(true, null, JsonSerializer.SerializeToElement(donnees, ProtocoleJson.Options));

        public static Reponse Echec(string erreur) => new(false, erreur, null);

        public T? Lire<T>()
            => Donnees is { } donnees ? donnees.Deserialize<T>(ProtocoleJson.Options) : default;
    }

    /// <summary>Une condition à dire au pharmacien ; Type est un code de TypesAlerte.</summary>
    public sealed record Alerte(
        string Cle,
        string Type,
        string Gravite,
        string Titre,
        string? Detail,
        DateTimeOffset SurvenueLe,
        string? Argument = null);

    /// <summary>Les gravités d'une alerte, de la plus grave à la moins grave.</summary>
    public static class Gravites
    {
        public const string Critique = "critique";
        public const string Attention = "attention";
        public const string Info = "info";

        /// <summary>Rang de lecture : 0 pour critique ; une gravité inconnue passe en dernier.</summary>
        public static int Rang(string? gravite) => gravite switch
        {
            Critique => 0,
            Attention => 1,
            Info => 2,
            _ => 3,
        };
    }

    public sealed record AlertesResume(IReadOnlyList<Alerte> Alertes, DateTimeOffset CalculeLe, string? Avertissement);

    /// <summary>Le journal de paiement CNAS d'un bordereau.</summary>
    public sealed record JournalPaiementCnas(bool Publie, IReadOnlyList<LigneJournalCnas> DetailJournal, DateOnly? DatePaiement);

    public sealed record LigneJournalCnas(string? NumFact, decimal Encaisse);

    /// <summary>
    /// La preuve scellée d'une DemandeAppairage : l'officine visée et l'empreinte SHA-256 de la clé
    /// publique de l'agent que le téléphone a lue.
    /// </summary>
    public sealed record PreuveAppairage(
        [property: System.Text.Json.Serialization.JsonPropertyName("officine_id")] string OfficineId,
        [property: System.Text.Json.Serialization.JsonPropertyName("hash")] string Hash)
    {
        public static string Empreinte(string clePublique) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(clePublique)));
    }
}
