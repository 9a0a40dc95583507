/*
 * Builds and applies a Windows access control list to a folder. PeutVerrouiller accepts only a
 * process running as LocalSystem or as an administrator. Composer builds a protected descriptor:
 * full control for SYSTEM and Administrators, optional read-and-execute for Users, and an
 * owner-rights entry. Poser checks platform and rights, then applies that descriptor to an
 * existing folder, returning false instead of throwing on the listed failures.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarreDex.Agent;

/// <summary>
/// Restreint l'accès à un dossier au système et aux administrateurs, avec en
/// option une lecture pour les utilisateurs.
/// </summary>
[SupportedOSPlatform("windows")]
public static class VerrouDossier
{
    public static bool PeutVerrouiller()
    {
        try
        {
            using WindowsIdentity identite = WindowsIdentity.GetCurrent();
            // Any failure reading the identity is treated as unable to lock.
            if (identite.IsSystem) return true;
            return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static DirectorySecurity Composer(bool lectureUtilisateurs)
    {
        var securite = new DirectorySecurity();
        var systeme = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrateurs = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Rules apply to the folder itself and are inherited by its subfolders and files.
        const InheritanceFlags heritage = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        // Blocks inheritance from the parent and drops inherited rules, so only the rules added
        // below apply.
        securite.SetAccessRuleProtection(true, false);
        securite.SetOwner(administrateurs);
        foreach (SecurityIdentifier sid in new[] { systeme, administrateurs })
        {
            securite.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl, heritage, PropagationFlags.None, AccessControlType.Allow));
        }
        if (lectureUtilisateurs)
        {
            securite.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, heritage, PropagationFlags.None, AccessControlType.Allow));
        }
        // Droits du propriétaire (OWNER RIGHTS) limités à la lecture des permissions.
        securite.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier("S-1-3-4"),
            FileSystemRights.ReadPermissions, heritage, PropagationFlags.None, AccessControlType.Allow));
        return securite;
    }

    public static bool Poser(string dossier, bool lectureUtilisateurs)
    {
        // Off Windows or without rights nothing is attempted. A missing folder also gives false
        // and is not created.
        if (!OperatingSystem.IsWindows() || !PeutVerrouiller()) return false;
        try
        {
            var info = new DirectoryInfo(dossier);
            if (!info.Exists) return false;
            info.SetAccessControl(Composer(lectureUtilisateurs));
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException
                                      or InvalidOperationException
                                      or PlatformNotSupportedException
                                      or IOException)
        {
            return false;
        }
    }
}
