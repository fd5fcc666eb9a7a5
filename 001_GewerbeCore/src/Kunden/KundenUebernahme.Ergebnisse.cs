/*
 * Turns each classified import row into what a reviewer sees, and totals the rows per
 * classification. For each row, the suggested action, the allowed actions and the one-sentence
 * explanation are computed on every read from Status alone, together with the error list, the hint
 * list, the matched existing customer and the reason or matching line. Only a new row is suggested
 * for creation, completing an existing customer is offered only for a duplicate, and an invalid
 * row can only be skipped. A duplicate row must carry Vorhanden, since its explanation
 * dereferences it.
 */
namespace Gewerbe.Core.Kunden;

/// <summary>
/// Eine Zeile des Kundenexports, aufgelöst: was zu tun ist, warum, und – zu den
/// bestehenden Kunden – ein Vorschlag. Entscheiden kann immer der Mensch.
/// </summary>
public sealed record KundenUebernahmeZeile(
    int Zeile,
    KundenStammdaten Daten,
    UebernahmeStatus Status,
    IReadOnlyList<string> Fehler,
    IReadOnlyList<string> Hinweise,
    VorhandenerKunde? Vorhanden = null,
    string? Grund = null,
    int? GleicheZeile = null)
{
    /// <summary>
    /// Der Vorschlag zur Datenlage: anlegen nur bei neuen Kunden, sonst überspringen.
    /// </summary>
    public UebernahmeAktion Vorschlag =>
        Status != UebernahmeStatus.Neu
            ? UebernahmeAktion.Ueberspringen
            : UebernahmeAktion.Anlegen;

    /// <summary>
    /// Die Entscheidungen, die je nach Status zur Wahl stehen: nichts außer überspringen
    /// bei fehlerhaften Zeilen, ergänzen nur bei einer Dublette.
    /// </summary>
    public IReadOnlyList<UebernahmeAktion> MoeglicheAktionen => Status switch
    {
        UebernahmeStatus.Neu => [UebernahmeAktion.Anlegen, UebernahmeAktion.Ueberspringen],
        UebernahmeStatus.Dublette => [UebernahmeAktion.Ueberspringen, UebernahmeAktion.Ergaenzen, UebernahmeAktion.Anlegen],
        UebernahmeStatus.DoppeltInDatei => [UebernahmeAktion.Ueberspringen, UebernahmeAktion.Anlegen],
        _ => [UebernahmeAktion.Ueberspringen]
    };

    /// <summary>Ein Satz dazu, was mit dieser Zeile los ist.</summary>
    public string Erklaerung => Status switch
    {
        UebernahmeStatus.Fehlerhaft => string.Join(" ", Fehler),
        UebernahmeStatus.Dublette => $"Wie {Vorhanden!.Kundennummer} {Vorhanden.Name} ({Grund})"
                                     + (Hinweise.Count > 0 ? " · " + string.Join(" ", Hinweise) : ""),
        UebernahmeStatus.DoppeltInDatei => $"Wie Zeile {GleicheZeile} ({Grund})",
        _ => string.Join(" ", Hinweise),
    };
}

/// <summary>Der aufgelöste Kundenexport: jede Zeile mit Entscheidung und Vorschlag, plus was das Erkennen der Datei einordnen konnte.</summary>
/// <param name="Kopfzeile">Die Zeilennummer der Kopfzeile in der Datei (1-basiert, der Nummerierung der Importzeilen entsprechend).</param>
public sealed record KundenUebernahmeAnalyse(
    IReadOnlyList<KundenUebernahmeZeile> Zeilen,
    IReadOnlyList<string> ErkannteSpalten,
    IReadOnlyList<string> NichtZugeordnet,
    int Kopfzeile)
{
    /// <summary>
    /// Each total scans all rows again on every read, and a row has one Status, so it adds to at
    /// most one of these four counts.
    /// </summary>
    public int Neu => Zeilen.Count(z => z.Status == UebernahmeStatus.Neu);
    public int Dubletten => Zeilen.Count(z => z.Status == UebernahmeStatus.Dublette);
    public int DoppeltInDatei => Zeilen.Count(z => z.Status == UebernahmeStatus.DoppeltInDatei);
    /// <summary>
    /// Counts the rows whose only offered action is skipping and whose explanation is their joined
    /// error messages.
    /// </summary>
    public int Fehlerhaft => Zeilen.Count(z => z.Status == UebernahmeStatus.Fehlerhaft);
}
