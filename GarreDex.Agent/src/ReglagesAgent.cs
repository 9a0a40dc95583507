/*
 * Holds the agent's settings as a mutable object that round-trips through a JSON file. Charger
 * reads the file, or returns defaults when it is missing, unreadable or malformed. Any settings
 * read from the file pass through JugerRelais, which swaps an unauthorised relay URL for the
 * default. Enregistrer writes to a temporary file and then moves it over the real one. Both call
 * CheminsAgent.Assurer first.
 */
using System;
using System.IO;

namespace GarreDex.Agent;

/// <summary>
/// Les réglages de l'agent, lus et enregistrés dans un fichier JSON. Un relais qui n'est pas autorisé est
/// écarté au chargement : l'agent revient au relais officiel.
/// </summary>
public sealed class ReglagesAgent
{
    public string? OfficineId { get; set; }

    public string ChifaHote { get; set; } = "localhost";
    public int ChifaPort { get; set; } = 5432;
    public string ChifaBase { get; set; } = "CHIFA_OFFICINE";
    public string ChifaUtilisateur { get; set; } = "pharm";

    /// <summary>L'adresse du relais. Par défaut, le relais officiel.</summary>
    public string RelaisUrl { get; set; } = Protocol.RelaisDeConfiance.UrlParDefaut;

    public int PortAppairage { get; set; } = 8099;

    public int SecondesEntreReleves { get; set; } = 300;

    public bool MiseAJourAutomatique { get; set; } = true;

    /// <summary>Le portail des comptes et sa clé publique (XML RSA) ; vides, ceux de SecretChifaPortail.</summary>
    public string? UrlPortail { get; set; }
    public string? ClePubliquePortail { get; set; }

    /// <summary>Le service web de la CNAS ; vide, ServiceCnas.UrlParDefaut.</summary>
    public string? UrlCnas { get; set; }

    // Refuser un relais que nous ne soutenons pas : voir RelaisDeConfiance.
    private ReglagesAgent JugerRelais()
    {
        // JugerRelais is called from Charger alone. The refused address survives only in memory,
        // because RelaisRefuse is JsonIgnore. The next Enregistrer therefore stores the default
        // URL.
        if (!Protocol.RelaisDeConfiance.EstAutorise(RelaisUrl))
        {
            RelaisRefuse = RelaisUrl;
            RelaisUrl = Protocol.RelaisDeConfiance.UrlParDefaut;
        }
        return this;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool RelaisAutorise => Protocol.RelaisDeConfiance.EstAutorise(RelaisUrl);
    [System.Text.Json.Serialization.JsonIgnore]
    public string? RelaisRefuse { get; private set; }

    /// <summary>
    /// A null naming policy keeps the C# property names as JSON keys. Renaming a property therefore
    /// leaves its stored value unread, and the initializer default applies instead.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// Les réglages que l'officine a déjà : le fichier que l'agent a écrit lui-même. Un fichier absent ou
    /// illisible donne les réglages par défaut.
    /// </summary>
    public static ReglagesAgent Charger()
    {
        CheminsAgent.Assurer();
        try
        {
            if (File.Exists(CheminsAgent.Reglages))
            {
                var relu = System.Text.Json.JsonSerializer.Deserialize<ReglagesAgent>(File.ReadAllText(CheminsAgent.Reglages), Options);
                // A file containing the JSON literal null deserialises to null and is treated as
                // an empty object: defaults, then the relay check.
                return (relu ?? new ReglagesAgent()).JugerRelais();
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        // Reached for a missing file and for the three filtered exception types. Any other
        // exception escapes to the caller.
        return new ReglagesAgent();
    }

    public void Enregistrer()
    {
        CheminsAgent.Assurer();
        // D'abord un fichier à part, qu'on remplace d'un coup d'un seul : un arrêt brutal en plein enregistrement
        // n'abîme pas le fichier qui fait foi.
        var provisoire = CheminsAgent.Reglages + ".tmp";
        File.WriteAllText(provisoire, System.Text.Json.JsonSerializer.Serialize(this, Options));
        // overwrite: true is needed once a settings file exists. Without it, every save after the
        // first would throw.
        File.Move(provisoire, CheminsAgent.Reglages, overwrite: true);
    }
}
