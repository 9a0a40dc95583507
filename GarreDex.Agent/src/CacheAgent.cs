/*
 * Keeps the agent's SQLite store: paired devices and their revocation, cached aggregate payloads
 * with the time they were computed, named markers, a mirror of the card serial-number blacklist,
 * and alerts deduplicated by key. The constructor makes sure the folders exist, builds one
 * connection string for CheminsAgent.Cache and creates the schema. After that, each public method
 * opens its own connection through Ouvrir, runs one statement or one transaction, and disposes it.
 * Timestamps are written as round-trip "O" text from local time and read back with
 * DateTimeOffset.Parse. Serial numbers are trimmed both when written and when looked up, so the
 * two sides match.
 */
using Microsoft.Data.Sqlite;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Le « re-hébergé local » : une copie en lecture seule de ce que la portail sait déjà,
/// pour que les fiches informatives continuent de s'afficher quand le lien coupe.
/// <para>
/// Même base que la portail, mais avec la table des appareils en plus : l'agent est celui
/// qui tient l'autorisation d'envoyer des lignes, donc la liste de ceux qui l'ont reçue
/// doit lui survivre.
/// </para>
/// </summary>
public sealed class CacheAgent
{
    /// <summary>
    /// Built once in the constructor and shared by every Ouvrir call; ReadWriteCreate lets the
    /// first open create cache.db if it is absent.
    /// </summary>
    private readonly string _chaine;

    public CacheAgent()
    {
        // The folders must exist before SQLite can create the database file inside them.
        CheminsAgent.Assurer();
        _chaine = new SqliteConnectionStringBuilder
        {
            DataSource = CheminsAgent.Cache,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ConnectionString;

        // Runs last, so the schema exists before any caller can use the instance.
        Initialiser();
    }

    private SqliteConnection Ouvrir()
    {
        var connexion = new SqliteConnection(_chaine);
        connexion.Open();
        using var pragma = connexion.CreateCommand();
        pragma.CommandText = "pragma journal_mode = wal; pragma synchronous = normal; pragma busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return connexion;
    }

    private void Initialiser()
    {
        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        // Every statement uses "if not exists", so running this against an existing cache.db
        // leaves its tables and rows untouched.
        commande.CommandText = """
            create table if not exists appareil (
                appareil_id     text primary key,
                nom             text not null,
                cle_session     blob not null,
                appaire_le      text not null,
                dernier_contact text,
                revoque         integer not null default 0
            );

            create table if not exists agregat (
                cle         text primary key,
                charge      text not null,
                calcule_le  text not null
            );

            create table if not exists repere (
                nom     text primary key,
                valeur  text,
                maj_le  text not null
            );

            -- Le miroir de la liste noire. Il existe pour une raison mesurée : chercher un numéro
            -- de série dans les 3,8 M lignes de « ln » coûte 783 ms côté CHIFA, faute d'index — et
            -- on n'ajoute pas d'index à la base d'un éditeur tiers. Ici, c'est une clé primaire.
            create table if not exists liste_noire (
                num_serie text primary key
            ) without rowid;

            create table if not exists alerte (
                cle         text primary key,
                type        text not null,
                gravite     text not null,
                titre       text not null,
                detail      text,
                survenue_le text not null,
                argument    text,
                vue         integer not null default 0
            );
            """;
        commande.ExecuteNonQuery();

        // Ajouté après coup : base déjà créée sans la colonne.
        using var verif = connexion.CreateCommand();
        // Counts the columns named compte in appareil; 0 means the base was created without it, so
        // the column is added once and later starts skip the alter.
        verif.CommandText = "select count(*) from pragma_table_info('appareil') where name = 'compte'";
        if (Convert.ToInt64(verif.ExecuteScalar()) == 0)
        {
            using var alter = connexion.CreateCommand();
            alter.CommandText = "alter table appareil add column compte text";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null both when the name is absent and when its stored value is SQL NULL.
    /// </summary>
    public string? LireRepere(string nom)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = "select valeur from repere where nom = $nom";
        cmd.Parameters.AddWithValue("$nom", nom);
        return cmd.ExecuteScalar() as string;
    }

    public void EcrireRepere(string nom, string? valeur)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = """
            insert into repere (nom, valeur, maj_le) values ($nom, $valeur, $le)
            on conflict (nom) do update set valeur = excluded.valeur, maj_le = excluded.maj_le
            """;
        cmd.Parameters.AddWithValue("$nom", nom);
        // A null value is stored as SQL NULL, and the upsert also refreshes maj_le on an existing
        // name.
        cmd.Parameters.AddWithValue("$valeur", valeur ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$le", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Le miroir local : aucun aller-retour réseau, aucun caractère de repli à gérer.</summary>
    public bool EstSurListeNoire(string numSerie)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // num_serie is the primary key, so this is an index lookup rather than a scan.
        cmd.CommandText = "select 1 from liste_noire where num_serie = $n limit 1";
        cmd.Parameters.AddWithValue("$n", numSerie.Trim()); // les espaces de fin sont dans la base source (mesuré)
        return cmd.ExecuteScalar() is not null;
    }

    public long LignesListeNoire()
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = "select count(*) from liste_noire";
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Remplace tout le contenu, en paquets de transactions pour ne pas tenir 1,5 M de lignes en mémoire.</summary>
    public long RemplacerListeNoire(IEnumerable<string> numerosSerie, int taillePaquet = 50_000)
    {
        using var connexion = Ouvrir();
        using (var preparer = connexion.CreateCommand())
        {
            // The batches go to a temporary table of this connection, so readers keep the whole
            // mirror while the copy runs, and a copy that fails leaves it as it was. A pooled
            // connection may still hold the table of an earlier failed copy.
            preparer.CommandText = "drop table if exists temp.nouvelle_liste; create temp table nouvelle_liste (num_serie text primary key) without rowid";
            preparer.ExecuteNonQuery();
        }

        // total counts every non-blank number sent to the insert, including duplicates that
        // "insert or ignore" skips, so it can exceed the final row count.
        long total = 0;
        var transaction = connexion.BeginTransaction();
        var cmd = connexion.CreateCommand();
        cmd.Transaction = transaction;
        // One command and one parameter are reused for every row; only the parameter value changes
        // inside the loop.
        cmd.CommandText = "insert or ignore into nouvelle_liste (num_serie) values ($n)";
        var p = cmd.CreateParameter();
        p.ParameterName = "$n";
        cmd.Parameters.Add(p);

        try
        {
            foreach (var numero in numerosSerie)
            {
                if (string.IsNullOrWhiteSpace(numero)) continue;
                p.Value = numero.Trim();
                cmd.ExecuteNonQuery();
                total++;

                // taillePaquet must be positive, because zero makes the modulo throw. Example:
                // with 120,000 numbers and batches of 50,000, commits happen at 50,000 and
                // 100,000, and the last 20,000 go in at the final Commit. The command is
                // re-pointed at the new transaction because the old one has been disposed.
                if (total % taillePaquet == 0)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = connexion.BeginTransaction();
                    cmd.Transaction = transaction;
                }
            }

            // The mirror is emptied and refilled from the new list in the last transaction, with
            // the last partial batch, so afterwards it holds only the numbers passed to this call.
            // If an exception escapes the loop, the finally disposes the open transaction and the
            // mirror keeps its old rows.
            using (var vider = connexion.CreateCommand())
            {
                vider.Transaction = transaction;
                vider.CommandText = "delete from liste_noire; insert into liste_noire select num_serie from nouvelle_liste; drop table nouvelle_liste";
                vider.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        finally
        {
            cmd.Dispose();
            transaction.Dispose();
        }

        return total;
    }

    /// <summary>
    /// Enregistre les alertes nouvelles et rend celles-là seulement.
    /// <para>
    /// La distinction est portée par la base, pas par la mémoire de l'agent : clé primaire,
    /// donc relancer ne refait pas sortir la même alerte — sans quoi l'indicateur se remettrait
    /// à zéro à chaque redémarrage et à chaque balayage, et la pastille ne servirait à rien.
    /// </para>
    /// </summary>
    public IReadOnlyList<Alerte> EnregistrerAlertes(IEnumerable<Alerte> alertes)
    {
        // Null input fails before any connection is opened.
        ArgumentNullException.ThrowIfNull(alertes);
        var nouvelles = new List<Alerte>();

        using var connexion = Ouvrir();
        // All inserts share one transaction. If any of them throws, the transaction is disposed
        // without Commit, so none of the inserts is kept and nothing is returned.
        using var transaction = connexion.BeginTransaction();
        foreach (var a in alertes)
        {
            using var cmd = connexion.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
                insert into alerte (cle, type, gravite, titre, detail, survenue_le, argument, vue)
                values ($cle, $type, $gravite, $titre, $detail, $le, $argument, 0)
                on conflict (cle) do nothing
                """;
            cmd.Parameters.AddWithValue("$cle", a.Cle);
            cmd.Parameters.AddWithValue("$type", a.Type);
            cmd.Parameters.AddWithValue("$gravite", a.Gravite);
            cmd.Parameters.AddWithValue("$titre", a.Titre);
            cmd.Parameters.AddWithValue("$detail", a.Detail ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$le", a.SurvenueLe.ToString("O"));
            cmd.Parameters.AddWithValue("$argument", a.Argument ?? (object)DBNull.Value);

            // "do nothing" on an existing key affects 0 rows, so only alerts whose key was absent
            // are returned. If a key is repeated within the same input, only its first occurrence
            // counts.
            if (cmd.ExecuteNonQuery() > 0)
                nouvelles.Add(a);
        }
        transaction.Commit();
        return nouvelles;
    }

    public IReadOnlyList<Alerte> AlertesRecentes(TimeSpan fenetre, int maximum = 100)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = """
            select cle, type, gravite, titre, detail, survenue_le, argument
              from alerte
             where julianday(survenue_le) >= julianday($depuis)
             order by julianday(survenue_le) desc
             limit $max
            """;
        // survenue_le and the cutoff, both in round-trip format, are compared as instants through
        // julianday, which reads their offsets. Example: a 24-hour window queried at 10:00 keeps
        // alerts stamped at or after 10:00 of the previous day, newest first, capped at maximum.
        cmd.Parameters.AddWithValue("$depuis", (DateTimeOffset.Now - fenetre).ToString("O"));
        cmd.Parameters.AddWithValue("$max", maximum);

        var lignes = new List<Alerte>();
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            lignes.Add(new Alerte(
                Cle: lecteur.GetString(0),
                Type: lecteur.GetString(1),
                Gravite: lecteur.GetString(2),
                Titre: lecteur.GetString(3),
                Detail: lecteur.IsDBNull(4) ? null : lecteur.GetString(4),
                SurvenueLe: DateTimeOffset.Parse(lecteur.GetString(5)),
                Argument: lecteur.IsDBNull(6) ? null : lecteur.GetString(6)));
        }
        return lignes;
    }

    public void PurgerAlertes(TimeSpan garde)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // Uses the same comparison as AlertesRecentes but is strict, so an alert stamped exactly at
        // the limit is kept.
        cmd.CommandText = "delete from alerte where julianday(survenue_le) < julianday($limite)";
        cmd.Parameters.AddWithValue("$limite", (DateTimeOffset.Now - garde).ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public void EnregistrerAppareil(AppareilAppaire appareil)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // Pairing an id that already exists replaces its name, key, pairing date and account and
        // clears revocation; dernier_contact keeps its previous value.
        cmd.CommandText = """
            insert into appareil (appareil_id, nom, cle_session, appaire_le, revoque, compte)
            values ($id, $nom, $cle, $le, 0, $compte)
            on conflict (appareil_id) do update set
                nom = excluded.nom,
                cle_session = excluded.cle_session,
                appaire_le = excluded.appaire_le,
                revoque = 0,
                compte = excluded.compte
            """;
        cmd.Parameters.AddWithValue("$id", appareil.AppareilId);
        cmd.Parameters.AddWithValue("$nom", appareil.Nom);
        cmd.Parameters.AddWithValue("$cle", appareil.CleSession);
        cmd.Parameters.AddWithValue("$le", appareil.AppaireLe.ToString("O"));
        cmd.Parameters.AddWithValue("$compte", appareil.Compte ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public AppareilAppaire? TrouverAppareil(string appareilId)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = """
            select appareil_id, nom, cle_session, appaire_le, dernier_contact, compte
              from appareil
             where appareil_id = $id and revoque = 0
            """;
        cmd.Parameters.AddWithValue("$id", appareilId);
        using var lecteur = cmd.ExecuteReader();
        // A revoked device gives the same null as an unknown id.
        if (!lecteur.Read()) return null;

        // The session key comes back as the raw blob, read by column name.
        return new AppareilAppaire(
            AppareilId: lecteur.GetString(0),
            Nom: lecteur.GetString(1),
            CleSession: (byte[])lecteur["cle_session"],
            AppaireLe: DateTimeOffset.Parse(lecteur.GetString(3)),
            DernierContact: lecteur.IsDBNull(4) ? null : DateTimeOffset.Parse(lecteur.GetString(4)),
            Compte: lecteur.IsDBNull(5) ? null : lecteur.GetString(5));
    }

    public IReadOnlyList<AppareilAppaire> Appareils()
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // Revoked rows are left out, and the newest pairings come first by ordering on the stored
        // date text.
        cmd.CommandText = """
            select appareil_id, nom, cle_session, appaire_le, dernier_contact, compte
              from appareil where revoque = 0 order by appaire_le desc
            """;
        var lignes = new List<AppareilAppaire>();
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            lignes.Add(new AppareilAppaire(
                AppareilId: lecteur.GetString(0),
                Nom: lecteur.GetString(1),
                CleSession: (byte[])lecteur["cle_session"],
                AppaireLe: DateTimeOffset.Parse(lecteur.GetString(3)),
                DernierContact: lecteur.IsDBNull(4) ? null : DateTimeOffset.Parse(lecteur.GetString(4)),
                Compte: lecteur.IsDBNull(5) ? null : lecteur.GetString(5)));
        }
        return lignes;
    }

    /// <summary>
    /// La coupure sèche (section 6.4) : la clé de session est écrasée, pas seulement exclue.
    /// </summary>
    public void Revoquer(string appareilId)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // The row is kept but flagged, so TrouverAppareil and Appareils no longer return it. The
        // stored session key is overwritten, so it no longer sits in the file. An unknown id
        // updates nothing.
        cmd.CommandText = "update appareil set revoque = 1, cle_session = zeroblob(32) where appareil_id = $id";
        cmd.Parameters.AddWithValue("$id", appareilId);
        cmd.ExecuteNonQuery();
    }

    public void MarquerContact(string appareilId)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // Has no revoque filter, so revoked rows are stamped too; an unknown id is a no-op.
        cmd.CommandText = "update appareil set dernier_contact = $le where appareil_id = $id";
        cmd.Parameters.AddWithValue("$id", appareilId);
        cmd.Parameters.AddWithValue("$le", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Un agrégat en cache, ou <c>null</c> s'il est périmé — passé la durée, la vignette
    /// demande du frais, et si le lien tombe entre-temps elle prend le dernier calcul connu.
    /// </summary>
    public string? LireAgregat(string cle, TimeSpan duree)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        cmd.CommandText = "select charge, calcule_le from agregat where cle = $cle";
        cmd.Parameters.AddWithValue("$cle", cle);
        using var lecteur = cmd.ExecuteReader();
        if (!lecteur.Read()) return null;

        // Example: with a duree of 5 minutes, a payload computed 3 minutes ago is returned, while
        // one computed 6 minutes ago, or one with an unparseable date, gives null. The row is not
        // deleted, so the next EcrireAgregat overwrites it.
        return DateTimeOffset.TryParse(lecteur.GetString(1), out var quand) && DateTimeOffset.Now - quand <= duree
            ? lecteur.GetString(0)
            : null;
    }

    public void EcrireAgregat(string cle, string charge)
    {
        using var connexion = Ouvrir();
        using var cmd = connexion.CreateCommand();
        // The upsert restarts the freshness clock that LireAgregat checks.
        cmd.CommandText = """
            insert into agregat (cle, charge, calcule_le) values ($cle, $charge, $le)
            on conflict (cle) do update set charge = excluded.charge, calcule_le = excluded.calcule_le
            """;
        cmd.Parameters.AddWithValue("$cle", cle);
        cmd.Parameters.AddWithValue("$charge", charge);
        cmd.Parameters.AddWithValue("$le", DateTimeOffset.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }
}
