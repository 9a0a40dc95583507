/*
 * Keeps a local SQLite book of phone numbers, one per insured number and rank, plus a small
 * name/value table that holds the last backup time. Every public method opens its own connection
 * through Ouvrir and disposes it before returning. The constructor creates both tables, so later
 * calls can assume they exist. Keys are trimmed before they are stored or looked up. Both write
 * paths pass numbers through NumeroTelephone.Normaliser first. Each row carries a round-trip
 * timestamp, and Fusionner compares these timestamps to keep the newer entry for each key.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Le téléphone d'un assuré, gardé par l'agent dans un annuaire local.
/// </summary>
public sealed class AnnuaireTelephones
{
    /// <summary>
    /// Built once and reused by every connection. ReadWriteCreate creates the database file the
    /// first time it is opened.
    /// </summary>
    private readonly string _chaine;

    public AnnuaireTelephones()
    {
        CheminsAgent.Assurer();
        _chaine = new SqliteConnectionStringBuilder
        {
            DataSource = CheminsAgent.Annuaire,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ConnectionString;

        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        // The composite primary key allows only one row per insured and rank, which is what the
        // two upsert statements rely on. maj_le holds "O"-format text so that Tout can parse it
        // back to an instant for merging.
        cmd.CommandText = """
            create table if not exists telephone (
                num_assure text not null,
                rang_ad    text not null,
                numero     text not null,
                maj_le     text not null,
                primary key (num_assure, rang_ad)
            ) without rowid;

            -- Quand l'annuaire a été sauvegardé pour la dernière fois. Ici, et pas dans le cache
            -- de l'agent : tout ce qui concerne l'annuaire vit au même endroit, et une sauvegarde
            -- restaurée sur un poste neuf ne doit pas hériter de la date d'un autre poste.
            create table if not exists repere (
                nom    text primary key,
                valeur text not null
            ) without rowid;
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it, which every method here
    /// does with using.
    /// </summary>
    private SqliteConnection Ouvrir()
    {
        var lien = new SqliteConnection(_chaine);
        lien.Open();
        using var pragma = lien.CreateCommand();
        pragma.CommandText =
            """
            pragma journal_mode = wal;
            pragma synchronous = normal;
            pragma busy_timeout = 5000;
            """;
        pragma.ExecuteNonQuery();
        return lien;
    }

    /// <summary>
    /// Le numéro de cet assuré, s'il est connu.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> et pas une chaîne vide : l'absence d'un téléphone
    /// n'est pas un téléphone vide. La facture s'en sert pour savoir si elle a
    /// quelque chose à afficher.
    /// </remarks>
    public string? Lire(string numAssure, string rangAd)
    {
        var (n, r) = Cle(numAssure, rangAd);
        // A null or blank insured number gives the same answer as an unknown one, without a query.
        if (n.Length == 0) return null;

        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        cmd.CommandText = "select numero from telephone where num_assure = $n and rang_ad = $r";
        cmd.Parameters.AddWithValue("$n", n);
        cmd.Parameters.AddWithValue("$r", r);

        // With no matching row, ExecuteScalar yields null, so an unknown patient returns null.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Les numéros des assurés d'une prise en charge, tous en un parcours.
    /// </summary>
    /// <remarks>
    /// Une facture peut réunir des ayants droit de plusieurs assurés : on ne va pas
    /// chercher un numéro à la fois.
    /// </remarks>
    public IReadOnlyDictionary<string, string> Lire(
        IEnumerable<(string NumAssure, string RangAd)> patients)
    {
        // Keys are trimmed and blank ones dropped. The set removes duplicates, so a patient listed
        // twice is only matched once.
        var cles = patients
            .Select(p => Cle(p.NumAssure, p.RangAd))
            .Where(c => c.NumAssure.Length > 0)
            .ToHashSet();

        var res = new Dictionary<string, string>(StringComparer.Ordinal);
        if (cles.Count == 0) return res;

        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        // Reads the whole table and filters in memory, so the batch costs one query however many
        // patients are asked for, but it grows with the size of the book.
        cmd.CommandText = "select num_assure, rang_ad, numero from telephone";

        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            var cle = (lecteur.GetString(0), lecteur.GetString(1));
            // Stored keys match because every write trims them. Patients without a number are
            // simply absent from the result, not mapped to an empty string.
            if (cles.Contains(cle))
                res[BeneficiaireChifa.Cle(cle.Item1, cle.Item2)] = lecteur.GetString(2);
        }
        return res;
    }

    /// <summary>
    /// Note — ou oublie — le téléphone de cet assuré.
    /// </summary>
    /// <remarks>
    /// Un texte vide l'efface, c'est tout : l'opérateur retire un numéro faux en
    /// vidant la case, il n'a pas de bouton pour cela. Le numéro saisi est rendu
    /// tel qu'il sera gardé — l'endroit qui le rappelle le voit comme il s'écrira
    /// sur la facture, pas comme il l'a tapé.
    /// </remarks>
    public string? Ecrire(string numAssure, string rangAd, string? saisi)
    {
        var (n, r) = Cle(numAssure, rangAd);
        // Writing needs a beneficiary, so a blank insured number throws here, while Lire returns
        // null for it.
        if (n.Length == 0)
            throw new ArgumentException("Bénéficiaire non précisé.", nameof(numAssure));

        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();

        // Null, empty and whitespace-only input all delete the row. Deleting a missing row does
        // nothing. The null return matches what Lire will now answer.
        if (string.IsNullOrWhiteSpace(saisi))
        {
            cmd.CommandText = "delete from telephone where num_assure = $n and rang_ad = $r";
            cmd.Parameters.AddWithValue("$n", n);
            cmd.Parameters.AddWithValue("$r", r);
            cmd.ExecuteNonQuery();
            return null;
        }

        // A null from Normaliser means the text was rejected, and the message lists the accepted
        // forms.
        var numero = NumeroTelephone.Normaliser(saisi);
        if (numero is null)
            throw new ArgumentException(
                "Entrez un numéro algérien : 10 chiffres pour un mobile (0550 12 34 56), "
                + "9 pour un fixe (021 12 34 56). L'indicatif +213 est accepté.",
                nameof(saisi));

        // Inserts a new row or overwrites the number and time of the existing one for this key.
        cmd.CommandText =
            """
            insert into telephone (num_assure, rang_ad, numero, maj_le)
            values ($n, $r, $num, $le)
            on conflict (num_assure, rang_ad) do update set numero = $num, maj_le = $le
            """;
        cmd.Parameters.AddWithValue("$n", n);
        cmd.Parameters.AddWithValue("$r", r);
        cmd.Parameters.AddWithValue("$num", numero);
        // The local time with its offset is stored in round-trip form. DateTimeOffset comparison
        // uses the instant, so times from stations at different offsets compare correctly in
        // Fusionner.
        cmd.Parameters.AddWithValue("$le", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();

        return numero;
    }

    /// <summary>
    /// Tout l'annuaire.
    /// </summary>
    public IReadOnlyList<LigneAnnuaire> Tout()
    {
        var res = new List<LigneAnnuaire>();

        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        cmd.CommandText = "select num_assure, rang_ad, numero, maj_le from telephone";

        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            // An unreadable date becomes MinValue. In a merge, any imported row with a real date
            // then replaces such a local row.
            var majLe = DateTimeOffset.TryParse(lecteur.GetString(3), null,
                    DateTimeStyles.RoundtripKind, out var l)
                ? l : DateTimeOffset.MinValue;
            res.Add(new LigneAnnuaire(lecteur.GetString(0), lecteur.GetString(1),
                lecteur.GetString(2), majLe));
        }
        return res;
    }

    /// <summary>
    /// Intègre l'annuaire d'un autre agent.
    /// </summary>
    /// <remarks>
    /// Le plus récent des deux gagne. Comparer le temps de la saisie et pas l'ordre
    /// d'arrivée : un vieil export ne défait pas un numéro noté depuis.
    /// </remarks>
    /// <returns>Le nombre de numéros ajoutés ou renouvelés.</returns>
    public int Fusionner(IReadOnlyList<LigneAnnuaire> importe)
    {
        ArgumentNullException.ThrowIfNull(importe);

        // A snapshot of the local book taken before the transaction, keyed the same way as the
        // batch Lire result.
        var ici = Tout().ToDictionary(
            l => BeneficiaireChifa.Cle(l.NumAssure, l.RangAd), StringComparer.Ordinal);

        var n = 0;
        using var lien = Ouvrir();
        // All imported rows are written in one transaction. If an exception occurs before Commit,
        // disposal rolls the transaction back, so none of them are kept.
        using var transaction = lien.BeginTransaction();

        foreach (var l in importe)
        {
            var numero = NumeroTelephone.Normaliser(l.Numero);
            // Imported numbers are normalized again. Invalid ones are skipped silently and are not
            // counted.
            if (numero is null) continue;

            var cle = BeneficiaireChifa.Cle(l.NumAssure, l.RangAd);
            if (cle.Length == 0) continue;

            // Example: a local entry at 10:00 +01:00 against an imported one at 09:30 +01:00 is
            // kept. Equal times are also kept, so importing the same export again returns 0.
            if (ici.TryGetValue(cle, out var connu) && connu.MajLe >= l.MajLe)
                continue;

            using var cmd = lien.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText =
                """
                insert into telephone (num_assure, rang_ad, numero, maj_le)
                values ($n, $r, $num, $le)
                on conflict (num_assure, rang_ad) do update set numero = $num, maj_le = $le
                """;
            // Trimmed like Cle so that the stored key matches later lookups.
            cmd.Parameters.AddWithValue("$n", l.NumAssure.Trim());
            cmd.Parameters.AddWithValue("$r", l.RangAd.Trim());
            cmd.Parameters.AddWithValue("$num", numero);
            // Keeps the imported entry time rather than now, so later merges still compare against
            // when the number was actually entered.
            cmd.Parameters.AddWithValue("$le", l.MajLe.ToString("O"));
            cmd.ExecuteNonQuery();

            n++;
        }

        // Commits even when nothing was written.
        transaction.Commit();
        return n;
    }

    /// <summary>
    /// Quand ce poste a été sauvegardé pour la dernière fois.
    /// </summary>
    public void MarquerSauvegarde(DateTimeOffset quand)
    {
        // A single row, named by RepereSauvegarde, is overwritten on each call.
        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        cmd.CommandText =
            """
            insert into repere (nom, valeur) values ($n, $v)
            on conflict (nom) do update set valeur = $v
            """;
        cmd.Parameters.AddWithValue("$n", RepereSauvegarde);
        cmd.Parameters.AddWithValue("$v", quand.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Le jour de la dernière sauvegarde — <see langword="null"/> si elle n'a jamais
    /// eu lieu.
    /// </summary>
    /// <remarks>
    /// Le jour, en heure locale, et pas l'instant.
    /// </remarks>
    public DateOnly? DerniereSauvegarde()
    {
        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        cmd.CommandText = "select valeur from repere where nom = $n";
        cmd.Parameters.AddWithValue("$n", RepereSauvegarde);

        // A missing row or an unparsable value gives null. Converting to local time before taking
        // the date means an instant saved at 23:30 +00:00 reads as the next day on a station at
        // +01:00.
        return cmd.ExecuteScalar() is string v
            && DateTimeOffset.TryParse(v, null, DateTimeStyles.RoundtripKind, out var quand)
            ? DateOnly.FromDateTime(quand.LocalDateTime)
            : null;
    }

    /// <summary>
    /// Combien de numéros ce poste connaît.
    /// </summary>
    public long Compte()
    {
        using var lien = Ouvrir();
        using var cmd = lien.CreateCommand();
        cmd.CommandText = "select count(*) from telephone";
        // count(*) always returns one row, read as a long, so the 0L fallback only covers a null
        // scalar.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// The only name written to or read from the repere table.
    /// </summary>
    private const string RepereSauvegarde = "sauvegarde";

    /// <summary>
    /// Une clé trimmée — et le rang explicite <c>""</c> reste <c>""</c>.
    /// </summary>
    private static (string NumAssure, string RangAd) Cle(string? numAssure, string? rangAd)
        => ((numAssure ?? string.Empty).Trim(), (rangAd ?? string.Empty).Trim());
}
