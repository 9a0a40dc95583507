namespace GarreDex.Protocol;

/// <summary>
/// Request type codes as lowercase hyphenated strings, shared so both ends of the link spell each
/// kind of request the same way. The set covers state and summary queries, searches, detail views,
/// journals, and two registrations.
/// </summary>
public static class TypesRequete
{
    public const string Ping = "ping";
    public const string EtatPoste = "etat-poste";
    public const string ResumeJour = "resume-jour";
    public const string ResumeMois = "resume-mois";
    public const string Bordereaux = "bordereaux";
    public const string Creances = "creances";
    public const string RejetsBordereau = "rejets-bordereau";
    public const string Alertes = "alertes";
    public const string ChercherBeneficiaire = "chercher-beneficiaire";
    public const string FichePatient = "fiche-patient";
    public const string ListeNoire = "liste-noire";
    public const string ChercherMedicament = "chercher-medicament";
    public const string FicheMedicament = "fiche-medicament";
    public const string Activite = "activite";
    public const string JournalCm = "journal-cm";
    /// <summary>
    /// Holds the same value as TypesAlerte.AvisControleMedical; only the table it is read from
    /// tells the two apart.
    /// </summary>
    public const string AvisCm = "avis-cm";
    public const string Facture = "facture";
    public const string JournalFactures = "journal-factures";
    public const string Renouvellements = "renouvellements";
    public const string Prescripteurs = "prescripteurs";
    public const string EnregistrerTelephone = "enregistrer-telephone";
    public const string EnregistrerPush = "enregistrer-push";
}
