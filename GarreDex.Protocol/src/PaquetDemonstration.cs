/*
 * Holds a replayable demonstration as an immutable record: a format version, recording date,
 * pharmacy name, tool responses keyed by string, and summary lists of beneficiaries, medicines and
 * invoices. Cle builds those keys: Cle("outil", " 42 ") gives "outil|42", while a null or empty
 * argument gives the tool name alone.
 */
using System.Text.Json;

namespace GarreDex.Protocol;

/// <summary>
/// Le contenu d'une démonstration : des captures rejouables hors-scope.
/// </summary>
/// <remarks>
/// Les réponses des outils portent une clé composée <c>nom|argument</c>, pour ne pas
/// mélanger les interrogations sur plusieurs bénéficiaires.
/// </remarks>
public sealed record PaquetDemonstration(
    int Version,
    DateOnly EnregistreLe,
    string NomPharmacie,
    IReadOnlyDictionary<string, JsonElement> Reponses,
    IReadOnlyList<BeneficiaireResume> Beneficiaires,
    IReadOnlyList<MedicamentResume> Medicaments,
    IReadOnlyList<FactureResume> Factures)
{
    public const int VersionCourante = 1;
    public const string Ressource = "GarreDex.Client.Demonstration.officine-demo.json";

    /// <summary>Clé composée d'un outil et de son argument (<c>nom|argument</c>).</summary>
    public static string Cle(string type, string argument)
        => string.IsNullOrEmpty(argument) ? type : $"{type}|{argument.Trim()}";
}
