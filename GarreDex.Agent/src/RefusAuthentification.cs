/*
 * Classifies connection exceptions by walking each exception and its InnerException chain. Est
 * flags any identity failure: a server-side login refusal or a missing password. EstAbsence flags
 * only the client-side missing-password case. It skips PostgresException so that a server refusal
 * is not counted as absence.
 */
using System;
using Npgsql;

namespace GarreDex.Agent;

/// <summary>
/// Reconnaître qu'une erreur de connexion à la base Chifa vient du <b>refus de l'identifiant</b> — mauvais
/// mot de passe, confiance refusée — et non d'une base éteinte. Les deux n'appellent pas la même solution :
/// réveiller l'instance contre un refus d'identité tourne en boucle sans jamais passer.
/// </summary>
public static class RefusAuthentification
{
    public static bool Est(Exception exception)
    {
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            // In PostgreSQL's error codes, 28P01 is invalid_password and 28000 is
            // invalid_authorization_specification. Both are sent by the server when it rejects the
            // login.
            if (e is PostgresException { SqlState: "28P01" or "28000" })
                return true;

            // Ou l'agent n'a pas envoyé de mot de passe du tout.
            if (e is NpgsqlException && MotDePasseManquant(e.Message))
                return true;
        }
        return false;
    }

    /// <summary>«  No password has been provided but the backend requires one  ». Agent sans secret → il
    /// faut le lui fournir.</summary>
    public static bool MotDePasseManquant(string? message)
        => message is not null && message.Contains("No password has been provided", StringComparison.OrdinalIgnoreCase);

    /// <summary>L'absence de mot de passe seule, hors de tout refus rendu par le serveur : l'agent n'a pas de
    /// secret à envoyer.</summary>
    public static bool EstAbsence(Exception exception)
    {
        for (Exception? e = exception; e is not null; e = e.InnerException)
        {
            // Un PostgresException dit que le serveur a refusé l'identifiant — autre sujet, qui se règle
            // ailleurs. Ici : il n'y a pas d'identifiant du tout.
            if (e is NpgsqlException && e is not PostgresException && MotDePasseManquant(e.Message))
                return true;
        }
        return false;
    }
}
