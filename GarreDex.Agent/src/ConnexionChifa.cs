/*
 * Opens the CHIFA database with the settings and the password: the one set on the page (kept
 * sealed under secure/, dropped when the portal hands a newer copy), else the portal's copy. An
 * authentication refusal is remembered until a new password comes, and wakes the portal sync.
 */
using Npgsql;

namespace GarreDex.Agent;

/// <summary>
/// La source des connexions à la base CHIFA.
/// </summary>
public sealed class ConnexionChifa : IConnexionsChifa
{
    private readonly ReglagesAgent _reglages;
    private readonly SecretChifaPortail _portail;

    public ConnexionChifa(ReglagesAgent reglages, SecretChifaPortail portail)
    {
        _reglages = reglages;
        _portail = portail;
        // Un nouveau mot de passe du portail remplace celui saisi sur la page et mérite un nouvel essai.
        _portail.MotDePasseChange += () =>
        {
            File.Delete(CheminsAgent.SecretChifa);
            MotDePasseRefuse = false;
        };
    }

    /// <summary>La base a refusé le dernier mot de passe essayé.</summary>
    public bool MotDePasseRefuse { get; private set; }

    /// <summary>Une connexion vaut d'être tentée : pas de refus en attente d'un autre mot de passe.</summary>
    public bool PretAEssayer => !MotDePasseRefuse;

    /// <summary>Le mot de passe saisi sur la page, conservé scellé ; il prime sur celui du portail jusqu'à sa prochaine copie plus récente.</summary>
    public void DefinirMotDePasse(string motDePasse)
    {
        MagasinSecret.EcrireTexte(CheminsAgent.SecretChifa, motDePasse);
        MotDePasseRefuse = false;
    }

    public async Task<NpgsqlConnection> OuvrirAsync(CancellationToken jeton)
    {
        var chaine = new NpgsqlConnectionStringBuilder
        {
            Host = _reglages.ChifaHote,
            Port = _reglages.ChifaPort,
            Database = _reglages.ChifaBase,
            Username = _reglages.ChifaUtilisateur,
            Password = MotDePasse(),
        };
        var connexion = new NpgsqlConnection(chaine.ConnectionString);
        try
        {
            await connexion.OpenAsync(jeton).ConfigureAwait(false);
            MotDePasseRefuse = false;
            return connexion;
        }
        catch (Exception e)
        {
            await connexion.DisposeAsync().ConfigureAwait(false);
            if (RefusAuthentification.Est(e))
            {
                MotDePasseRefuse = true;
                _portail.SignalerRefus();
            }
            throw;
        }
    }

    private string? MotDePasse()
    {
        if (MagasinSecret.LireTexte(CheminsAgent.SecretChifa) is { Length: > 0 } saisi)
            return saisi;
        return _portail.MotDePasse();
    }
}
