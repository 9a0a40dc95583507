/*
 * Builds the text shown for a medicine. Composer joins the trimmed name, dosage, form and
 * packaging with single spaces, and relies on ComposerDosage to attach the unit only when the
 * dosage does not already carry one. Recomposer turns a dollar-separated dosage field into
 * readable text, using NombreLisible to tidy its two numeric parts. Propre is shared by all of
 * them and maps null, empty or blank input to null, which is how every missing piece gets dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>
/// Écriture du libellé médicament structuré : nom commercial, dosage, forme et
/// conditionnement.
/// </summary>
public static class MedicamentChifa
{
    /// <summary>
    /// Compose le libellé :
    /// <c>Nom commercial Dosage Unité Forme Conditionnement</c>.
    /// </summary>
    public static string Composer(
        string nomCommercial,
        string? dosage,
        string? unite,
        string? formeLibelleCourt,
        string? conditionnement)
    {
        // Missing parts are skipped rather than joined as empty strings, so absent fields never
        // produce doubled spaces.
        var morceaux = new List<string>();

        string? nom = Propre(nomCommercial);
        if (nom is not null)
        {
            morceaux.Add(nom);
        }

        string? dose = ComposerDosage(dosage, unite);
        if (dose is not null)
        {
            morceaux.Add(dose);
        }

        string? forme = Propre(formeLibelleCourt);
        if (forme is not null)
        {
            morceaux.Add(forme);
        }

        string? conditionnementPropre = Propre(conditionnement);
        if (conditionnementPropre is not null)
        {
            morceaux.Add(conditionnementPropre);
        }

        return TexteChifa.Resserrer(string.Join(" ", morceaux));
    }

    /// <summary>
    /// Composition du seul dosage — unité comprise. <paramref name="unite"/> s'ajoute après
    /// la valeur numérique — <c>200</c> + unité <c>MG</c> donne <c>200 MG</c>. Un dosage qui
    /// porte déjà son unité (<c>0.5%</c>, <c>25MG/5ML</c>) n'est pas doublé : le test est
    /// tolérant sur la casse et sur les blancs.
    /// </summary>
    public static string? ComposerDosage(string? dosage, string? unite)
    {
        string? numerique = Propre(dosage);
        string? unitePropre = Propre(unite);

        // With no numeric value, the unit alone (or null) is returned: a blank dosage with unit MG
        // gives MG.
        if (numerique is null)
        {
            return unitePropre;
        }

        if (unitePropre is null)
        {
            return numerique;
        }

        // Ne pas doubler si le dosage porte déjà son unité de lui-même (0.5%, 25MG/5ML, 200MG)
        if (numerique.Replace(" ", string.Empty).Contains(
                unitePropre.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase))
        {
            // Example: dosage 25MG/5ML with unit mg matches once spaces are removed and case is
            // ignored, so it stays 25MG/5ML.
            return numerique;
        }

        // Un dosage qui contient déjà une lettre ou un « % » porte sa propre unité : on ne
        // lui ajoute pas celle-ci.
        return numerique.Any(c => char.IsLetter(c) || c == '%') ? numerique : numerique + " " + unitePropre;
    }

    /// <summary>
    /// Posologie lisible à partir du champ protocole séparé par <c>$</c> (quantité, unité,
    /// fréquence, unité de durée).
    /// </summary>
    /// <remarks>
    /// Rend <c>null</c> si le champ est absent ou n'apporte rien de lisible.
    /// </remarks>
    public static string? Recomposer(string? posologie)
    {
        if (string.IsNullOrWhiteSpace(posologie))
        {
            return null;
        }

        // Fields are read by position, and missing trailing fields become null through
        // ElementAtOrDefault, so 2$CP gives 2 CP. Fields past the fourth are ignored.
        string[] t = posologie.Split('$');
        string? premiere = NombreLisible(t.ElementAtOrDefault(0));
        string? unite1 = Propre(t.ElementAtOrDefault(1));
        string? frequence = NombreLisible(t.ElementAtOrDefault(2));
        string? uniteDuree = Propre(t.ElementAtOrDefault(3));

        var sb = new System.Text.StringBuilder();
        if (premiere is not null)
        {
            sb.Append(premiere);
            if (unite1 is not null)
            {
                sb.Append(' ').Append(unite1);
            }
        }
        else if (unite1 is not null)
        {
            sb.Append(unite1);
        }

        if (frequence is not null)
        {
            if (sb.Length > 0)
            {
                // The separator depends on whether a unit followed the first number: 2$CP$3$J
                // gives 2 CP, 3 J, while 2$$3$J gives 2 — 3 J.
                sb.Append(unite1 is null ? " — " : ", ");
            }
            sb.Append(frequence);
            if (uniteDuree is not null)
            {
                sb.Append(' ').Append(uniteDuree);
            }
        }
        else if (uniteDuree is not null && sb.Length == 0)
        {
            // A duration unit without a frequency is shown only when nothing else was written;
            // otherwise it is dropped.
            sb.Append(uniteDuree);
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Nombre rendu lisible : analysé en culture invariante ; un entier est rendu en culture
    /// invariante, un décimal avec au plus deux décimales en culture <c>fr-DZ</c>.
    /// <c>0</c> et l'absence rendent <c>null</c> ; un texte non interprétable est rendu tel quel.
    /// </summary>
    private static string? NombreLisible(string? brut)
    {
        string? valeur = Propre(brut);
        // Text that does not parse, such as a word, is returned trimmed but otherwise unchanged.
        if (valeur is null ||
            !decimal.TryParse(valeur, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n))
        {
            return valeur;
        }

        // A zero quantity is treated as absent, so 0$CP$3$J gives CP, 3 J.
        if (n == 0)
        {
            return null;
        }
        else if (n != Math.Truncate(n))
        {
            // Fractional values keep at most two decimals and use the French decimal comma, so 1.5
            // becomes 1,5.
            return n.ToString("0.##", CultureInfo.GetCultureInfo("fr-DZ"));
        }
        else
        {
            // Whole values lose any trailing zeros, so 3.00 becomes 3.
            return ((long)n).ToString(CultureInfo.InvariantCulture);
        }
    }

    private static string? Propre(string? valeur)
    {
        string? propre = valeur?.Trim();
        return string.IsNullOrEmpty(propre) ? null : propre;
    }
}
