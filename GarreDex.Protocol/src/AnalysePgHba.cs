/*
 * Rates how a set of pg_hba.conf lines lets clients reach the database without a password.
 * Analyser drops each line's comment from '#' on, trims it, skips blank lines and lines with fewer
 * than four fields, and reads the first field as the connection type and the last field that is
 * not a name=value authentication option as the method. A
 * non-trust line yields Protegee only if nothing stronger has been seen. A trust line is rated
 * local or network through EstBoucleLocale, and the highest enum value wins, together with its
 * line. Libelle turns the result into a display label.
 */
using System;
using System.Collections.Generic;

namespace GarreDex.Protocol
{
    /// <summary>
    /// Analyse l'acces a la base de l'agent, d'apres les lignes de pg_hba.conf.
    ///
    /// Seule la methode <c>trust</c> (dernier champ avant les options) laisse passer sans mot de
    /// passe ; toute autre methode compte comme protegee. Une ligne trust
    /// <c>local</c>, ou dont l'adresse est une boucle locale, ouvre la base
    /// depuis ce poste seulement ; toute autre ligne trust l'ouvre au reseau.
    /// Le verdict retient l'ouverture la plus large et la ligne qui l'a donnee.
    ///
    /// Il ne lit aucun fichier et n'agit sur rien. Ce sont des constats.
    /// </summary>
    public static class AnalysePgHba
    {
        /// <summary>
        /// Compared against the lowercased method field, so "TRUST" also matches.
        /// </summary>
        private static readonly string[] SansMotDePasse = { "trust" };
        /// <summary>
        /// Exact forms that EstBoucleLocale rejects before any prefix test.
        /// </summary>
        private static readonly string[] AdressesDuReseau = { "0.0.0.0/0", "::/0", "all" };

        public static VerdictPgHba Analyser(IEnumerable<string> lignes)
        {
            if (lignes is null) return new VerdictPgHba(OuvertureBase.Inconnue, null);

            // Null means no usable line yet; the "highest wins" test relies on the enum order
            // Inconnue < Protegee < OuverteEnLocal < OuverteAuReseau.
            OuvertureBase? pire = null;
            // Only trust lines set this, so a Protegee verdict carries a null line.
            string retenue = null;

            foreach (var brute in lignes)
            {
                var ligne = brute?.Split('#')[0].Trim();
                if (string.IsNullOrEmpty(ligne)) continue;

                // A null separator splits on any whitespace and collapses runs of spaces and tabs.
                var champs = ligne.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Four fields is the shortest form a line takes: type, database, user, method.
                if (champs.Length < 4) continue;

                var type = champs[0].ToLowerInvariant();
                // Authentication options (name=value) follow the method at the end of the line.
                var methode = System.Array.FindLast(champs, champ => !champ.Contains('='))?.ToLowerInvariant();

                if (!System.Array.Exists(SansMotDePasse, mode => mode == methode))
                {
                    // ??= keeps an earlier trust verdict from being lowered back to Protegee.
                    pire ??= OuvertureBase.Protegee;
                    continue;
                }

                // Local lines have no address column, so field 3 would be the method; the empty
                // address is never tested because the type check short-circuits.
                var adresse = type == "local" ? string.Empty : champs[3].ToLowerInvariant();

                OuvertureBase niveau =
                    type == "local" || EstBoucleLocale(adresse) ? OuvertureBase.OuverteEnLocal
                                                                : OuvertureBase.OuverteAuReseau;

                // The null check is needed because a lifted comparison with null is false; strict
                // ">" keeps the first line among equal levels.
                if (pire is null || niveau > pire)
                {
                    pire = niveau;
                    retenue = ligne;
                }
            }

            // With no usable line at all, including an empty list, the verdict is Inconnue.
            return new VerdictPgHba(pire ?? OuvertureBase.Inconnue, retenue);
        }

        /// <summary>
        /// Boucle locale : 127.*, ::1 ou localhost.
        /// Les adresses du reseau ne sont pas des boucles locales, sous
        /// aucune forme.
        /// </summary>
        private static bool EstBoucleLocale(string adresse)
        {
            if (System.Array.Exists(AdressesDuReseau, reseau => reseau == adresse)) return false;

            return adresse.StartsWith("127.", StringComparison.Ordinal)
                || adresse.StartsWith("::1", StringComparison.Ordinal)
                || adresse.StartsWith("localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inconnue and any other unnamed value get the "unknown" label.
        /// </summary>
        public static string Libelle(OuvertureBase ouverture) => ouverture switch
        {
            OuvertureBase.Protegee => "Un mot de passe est exigé.",
            OuvertureBase.OuverteEnLocal => "Accessible sans mot de passe depuis ce poste seulement.",
            OuvertureBase.OuverteAuReseau => "Accessible sans mot de passe depuis tout le réseau.",
            _ => "Configuration d'accès inconnue."
        };
    }
}
