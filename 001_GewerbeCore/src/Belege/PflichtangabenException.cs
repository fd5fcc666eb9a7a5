/*
 * Wraps a document check's hints in a business-rule exception. The message joins only the error
 * texts, separated by spaces, while Hinweise keeps them all.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Der harte Fehler der Belegprüfung. Die Meldung fasst die Fehler zusammen;
/// alle Hinweise der Prüfung bleiben erhalten.
/// </summary>
public sealed class PflichtangabenException(IReadOnlyList<Pruefhinweis> hinweise)
    : GeschaeftsregelException(string.Join(" ", hinweise
        .Where(h => h.Schwere == PruefSchwere.Fehler).Select(h => h.Text)))
{
    public IReadOnlyList<Pruefhinweis> Hinweise { get; } = hinweise;
}
