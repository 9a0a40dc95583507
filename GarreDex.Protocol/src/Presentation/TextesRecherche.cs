/*
 * Builds the search results header shared by desk and phone, with the caller supplying the counted
 * noun in both forms.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Les phrases de recherche écrites une seule fois — le bureau comme le téléphone les
/// exposent telles quelles. Seuls le nombre et le nom qui change vu du receveur passent
/// en paramètres ; le reste est le texte normatif.
/// </summary>
public static class TextesRecherche
{
    /// <summary>
    /// L'entête de la liste de résultats : le nom compté (singulier et pluriel) est
    /// fourni par l'appelant.
    /// </summary>
    public static string Entete(int nombre, bool tronquee, bool parJoker, string singulier, string pluriel)
    {
        // The wildcard case wins over truncation: if both flags are true, the approximate-results
        // sentence is returned.
        if (parJoker)
        {
            return $"{Accord.Nom(nombre, "résultat")} {Accord.Mot(nombre, "approchant")} — le catalogue écrit « ? » à la place des accents.";
        }

        if (tronquee)
        {
            return $"{nombre} premiers résultats — précisez pour en voir moins.";
        }

        // Only exactly 1 takes the singular; 0 with plural « patients » gives « 0 patients ».
        return nombre == 1 ? "1 " + singulier : $"{nombre} {pluriel}";
    }
}
