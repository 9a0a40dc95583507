using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarreDex.Protocol
{
    /// <summary>
    /// Appairage agent - appareil officine.
    ///
    /// Deux façons de transmettre l'appairage du canal chiffré :
    ///   - <b>QR</b>    : un JSON <see cref="CarteAppairage"/> ( scanner, caméra ) ;
    ///   - <b>saisie</b>: 13 octets en Base32 ( <see cref="Appairage.ComposerCode"/> / lire ),
    ///     pour les écrans sans appareil photo utile.
    ///
    /// Ici vit tout ce qui est commun au bureau permanent ( agent ) et au comptoir
    /// ( officine ) : cryptographie, formats, sérialisation.
    /// </summary>
    public static class Appairage
    {
        /// <summary>
        /// HKDF context string; changing it changes every derived session key, so both sides must
        /// use the same value.
        /// </summary>
        private const string Info = "garredex/appairage/v1";

        /// <summary>
        /// 8 secret bytes plus 5 officine bytes make the 13 bytes that LireCode requires exactly.
        /// </summary>
        public const int OctetsSecret = 8;
        public const int OctetsOfficine = 5;

        /// <summary>Schéma des liens de secours QR.</summary>
        public const string SchemeLien = "selvazo";

        // -------------------------------- cryptographie (ECDH P-256, HKDF)

        public static ECDiffieHellman NouvelleCle() =>
            ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        /// <summary>
        /// Exported as base64 SubjectPublicKeyInfo, the format ImporterClePublique reads.
        /// </summary>
        public static string ExporterClePublique(ECDiffieHellman cle) =>
            Convert.ToBase64String(cle.PublicKey.ExportSubjectPublicKeyInfo());

        /// <summary>Clé publique distante, ou null si le format ne se lit pas.</summary>
        public static ECDiffieHellmanPublicKey ImporterClePublique(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return null;
            try
            {
                // The curve comes from the imported data, not from a fixed choice here.
                using var importee = ECDiffieHellman.Create();
                importee.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                return importee.PublicKey;
            }
            catch (Exception erreur) when (erreur is FormatException or CryptographicException)
            {
                // Bad base64 or unreadable key data gives null instead of an exception.
                return null;
            }
        }

        /// <summary>Clé de session : ECDH P-256 puis HKDF-SHA-256 salée par le secret et l'officine.</summary>
        public static byte[] DeriverCleSession(
            ECDiffieHellman cleLocale,
            ECDiffieHellmanPublicKey clePubliqueDistante,
            string secretAffiche,
            string officineId)
        {
            ArgumentNullException.ThrowIfNull(cleLocale);
            ArgumentNullException.ThrowIfNull(clePubliqueDistante);
            // officineId is not checked; a null id concatenates as an empty string in the salt.
            if (string.IsNullOrWhiteSpace(secretAffiche))
                throw new ArgumentException("Secret vide.", nameof(secretAffiche));

            // Le matériau partagé est effacé dès la dérivation faite.
            var materielPartage = cleLocale.DeriveKeyFromHash(
                clePubliqueDistante, HashAlgorithmName.SHA256);
            try
            {
                // The salt is the normalised secret, a '|', then the id, in UTF-8. Secrets that
                // decode to the same bytes salt identically, but the id must match character for
                // character.
                var sel = Encoding.UTF8.GetBytes(Normaliser(secretAffiche) + "|" + officineId);
                // Gives a 32-byte key from HKDF-SHA-256, with the Info string as context.
                return HKDF.DeriveKey(
                    HashAlgorithmName.SHA256, materielPartage, 32, sel, Encoding.UTF8.GetBytes(Info));
            }
            finally
            {
                // In finally, so the shared material is wiped even if HKDF throws.
                CryptographicOperations.ZeroMemory(materielPartage);
            }
        }

        // -------------------------------- identité

        /// <summary>
        /// Forme canonique d'un secret : décodé puis réencodé en Base32 lisible.
        /// </summary>
        public static string Normaliser(string secret) =>
            Base32Lisible.Encoder(Base32Lisible.Decoder(secret) ?? []);

        /// <summary>
        /// Fresh random bytes on each call, in the same Base32 form that LireCode returns.
        /// </summary>
        public static string NouvelOfficineId() =>
            Base32Lisible.Encoder(RandomNumberGenerator.GetBytes(OctetsOfficine));

        public static string NouveauSecret() =>
            Base32Lisible.Encoder(RandomNumberGenerator.GetBytes(OctetsSecret));

        /// <summary>
        /// Code à saisir : identifiant d'officine suivi du secret.
        /// </summary>
        public static string ComposerCode(string officineId, string secret) => officineId + secret;

        /// <returns>
        /// ( OfficineId, Secret ), tous deux canonisés, ou rien si le code ne
        /// se lit pas ou n'a pas la longueur exacte.
        /// </returns>
        public static (string OfficineId, string Secret)? LireCode(string saisi)
        {
            // A null result is treated as unreadable input.
            var octets = Base32Lisible.Decoder(saisi);
            // Anything other than exactly 13 decoded bytes is rejected.
            if (octets is null || octets.Length != OctetsOfficine + OctetsSecret)
                return null;

            // ComposerCode puts the id first, so bytes 0–4 are read as the id and bytes 5–12 as
            // the secret, each re-encoded.
            return (
                Base32Lisible.Encoder(octets.AsSpan(0, OctetsOfficine)),
                Base32Lisible.Encoder(octets.AsSpan(OctetsOfficine, OctetsSecret)));
        }

        /// <summary>
        /// Lien de secours ouvert si l'appareil photo de l'officine fait défaut ;
        /// il porte aussi la clé publique de l'agent.
        ///
        /// <paramref name="relais"/> est optionnel ; vide, il n'est pas ajouté au lien.
        /// </summary>
        public static string ComposerLien(
            string officineId, string secret, string clePubliqueAgent, string relais = null)
        {
            // Each value is escaped so base64 characters such as '+', '/' and '=' survive in the
            // query.
            var debut =
                $"{SchemeLien}://appairage?v=1" +
                $"&o={Uri.EscapeDataString(officineId)}" +
                $"&s={Uri.EscapeDataString(secret)}" +
                $"&k={Uri.EscapeDataString(clePubliqueAgent)}";

            // A blank relay is left out, and a non-blank one is trimmed before escaping.
            return string.IsNullOrWhiteSpace(relais)
                ? debut
                : debut + "&r=" + Uri.EscapeDataString(relais.Trim());
        }

        /// <summary>Décodeur côté officine des liens de <see cref="ComposerLien"/>.</summary>
        public static CarteAppairage LireLien(string lien)
        {
            if (string.IsNullOrWhiteSpace(lien))
                return null;
            // Relative or malformed text is rejected before the scheme is checked.
            if (!Uri.TryCreate(lien.Trim(), UriKind.Absolute, out var uri))
                return null;
            if (!string.Equals(uri.Scheme, SchemeLien, StringComparison.OrdinalIgnoreCase))
                return null;

            var arguments = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // Pieces without '=', or starting with '=', are skipped; a repeated name keeps its
            // last value.
            foreach (var nom in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var egal = nom.IndexOf('=');
                if (egal > 0)
                    arguments[nom[..egal]] = Uri.UnescapeDataString(nom[(egal + 1)..]);
            }

            // A missing "v" or any value other than "1" rejects the link.
            if (arguments.GetValueOrDefault("v") != "1")
                return null;

            var officineId = arguments.GetValueOrDefault("o");
            var secret = arguments.GetValueOrDefault("s");
            var cleAgent = arguments.GetValueOrDefault("k");
            // Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(officineId) ||
                string.IsNullOrWhiteSpace(secret) ||
                string.IsNullOrWhiteSpace(cleAgent))
            {
                return null;
            }

            // The relay is the only optional field and passes through RelaisValide before it is
            // stored.
            return new CarteAppairage(1, officineId, secret, cleAgent, RelaisValide(arguments.GetValueOrDefault("r")));
        }

        /// <summary>
        /// L'adresse du relais, filtrée par <see cref="RelaisDeConfiance"/>.
        /// </summary>
        public static string RelaisValide(string adresse) =>
            RelaisDeConfiance.Valide(adresse);

        /// <returns>JSON canonique à encoder dans le QR ( payload ).</returns>
        public static string ComposerQr(string officineId, string secret, string clePubliqueAgent) =>
            JsonSerializer.Serialize(
                new CarteAppairage(1, officineId, secret, clePubliqueAgent), ProtocoleJson.Options);

        /// <returns>Carte lue, ou rien si le contenu du QR n'est pas la nôtre.</returns>
        public static CarteAppairage LireQr(string charge)
        {
            if (string.IsNullOrWhiteSpace(charge))
                return null;
            try
            {
                // A JSON literal null deserializes to null, which the next check turns into a
                // rejection. As in LireLien, the relay passes through RelaisValide.
                var carte = JsonSerializer.Deserialize<CarteAppairage>(charge, ProtocoleJson.Options);
                return carte is null || carte.Version != 1
                    || string.IsNullOrWhiteSpace(carte.OfficineId)
                    || string.IsNullOrWhiteSpace(carte.Secret)
                    || string.IsNullOrWhiteSpace(carte.ClePubliqueAgent)
                    ? null
                    : carte with { Relais = RelaisValide(carte.Relais) };
            }
            catch (JsonException)
            {
                // Malformed JSON is reported as "not our card" rather than thrown.
                return null;
            }
        }
    }
}
