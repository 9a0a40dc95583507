/*
 * Appends log lines to a single text file, with each write serialised by one lock shared by every
 * logger this provider creates. A logger drops levels below Information. It builds a line from the
 * local time, the level, the last segment of the category and the formatted message, plus the
 * exception type and message when there is one, and passes it to the provider. Before appending,
 * the provider renames a file larger than 512 KB to ".1", replacing any earlier copy. IO and
 * access errors are swallowed.
 */
using Microsoft.Extensions.Logging;

namespace GarreDex.Agent;

/// <summary>
/// Fournisseur de journal écrivant dans un fichier texte sur poste.
/// </summary>
public sealed class JournalFichierProvider : ILoggerProvider
{
    private readonly string              _chemin;
    /// <summary>
    /// Held across the rotation and the append, so two loggers cannot rotate or write at the same
    /// time.
    /// </summary>
    private readonly Lock           _verrou = new();
    private const long                   TailleMax = 512 * 1024; // 512 Ko

    public JournalFichierProvider(string chemin)
    {
        _chemin = chemin;
    }

    public ILogger CreateLogger(string categoryName)
        => new JournalFichier(this, categoryName);

    public void Dispose() { /* fichier fermé après chaque écriture */ }

    private void Ecrire(string ligne)
    {
        using var _ = _verrou.EnterScope();
        try
        {
            CheminsAgent.Assurer();
            var info = new FileInfo(_chemin);
            // Rotation simple : un seul fichier .1 conservé
            if (info.Exists && info.Length > TailleMax)
            {
                var archive = _chemin + ".1";
                // File.Move throws if the target exists, so the old copy is removed first; Delete
                // does nothing when it is missing.
                File.Delete(archive);
                File.Move(_chemin, archive);
            }
            File.AppendAllText(_chemin, ligne + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Le journal ne doit jamais faire tomber l'agent
        }
    }

    private sealed class JournalFichier(JournalFichierProvider provider, string categorie) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded; callers get null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // For example, "GarreDex.Agent.Worker" becomes "Worker".
            var nomCourt = categorie.Contains('.') ? categorie[(categorie.LastIndexOf('.') + 1)..] : categorie;
            var horodatage = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            var ligne = $"{horodatage} [{logLevel}] {nomCourt} — {formatter(state, exception)}";
            if (exception is not null)
                ligne += " :: " + exception.GetType().Name + ": " + exception.Message;
            provider.Ecrire(ligne);
        }
    }
}
