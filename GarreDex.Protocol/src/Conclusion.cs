namespace GarreDex.Protocol;

/// <summary>
/// Ce que le bilan dit tout seul, en une phrase, avant que la pharmacie ne creuse.
///
/// <para>Ce texte est produit ici, pas dans la vue : la frontière de présentation ne décide pas de ce
/// qu'elle affiche, elle le reçoit tout écrit. Les clés de couleur et d'icône sont portées en chaînes ;
/// la frontière ne fait que les relayer à son système de thèmes.</para>
/// </summary>
public sealed record Conclusion(
    string Titre,
    string Constat,
    string Recommandation,
    string CleCouleur,
    string CleIcone);
