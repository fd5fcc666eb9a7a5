namespace Gewerbe.Core.Finanzen;

/// <summary>Ergebnis der Formatprüfung einer E-Rechnung.</summary>
/// <param name="Angenommen">
/// <c>true</c>, wenn die Datei die Prüfung bestanden hat.
/// </param>
/// <param name="Szenario">Identifikation des Datenmodells aus der Datei.</param>
/// <param name="Regelwerk">Angewendetes Regelwerk.</param>
/// <param name="Meldungen">Meldungen der Prüfung.</param>
public sealed record ERechnungPruefung(bool Angenommen, string? Szenario, string? Regelwerk,
    IReadOnlyList<PruefMeldung> Meldungen)
{
    /// <summary>Noch nicht geprüft: die Prüfung ist als unvollständig gekennzeichnet.</summary>
    public static ERechnungPruefung Nicht { get; } = new(false, null, null,
        [new PruefMeldung(PruefMeldung.Pruefung, PruefStufe.Information, "Die Datei wurde nicht geprüft.", "")]);

    /// <summary>Anzahl der Fehlermeldungen.</summary>
    public int Fehler => Meldungen.Count(m => m.Stufe == PruefStufe.Fehler);

    /// <summary>Anzahl der Warnungen.</summary>
    public int Warnungen => Meldungen.Count(m => m.Stufe == PruefStufe.Warnung);

    /// <summary>
    /// <c>true</c>, wenn keine Meldung den Code „AUSWERTUNG" oder „PRUEFUNG" trägt, also weder
    /// Auswertung noch Prüfung als unvollständig gekennzeichnet ist.
    /// </summary>
    public bool Vollstaendig => Meldungen.All(m => m.Code is not (PruefMeldung.Auswertung or PruefMeldung.Pruefung));

    /// <summary>Kurzbericht des Prüfergebnisses.</summary>
    public string Zusammenfassung => Angenommen
        ? Warnungen == 0 ? "Formatprüfung bestanden" : $"Formatprüfung bestanden ({Warnungen} Warnung{(Warnungen == 1 ? "" : "en")})"
        : $"Formatprüfung nicht bestanden: {Fehler} Fehler" + (Warnungen > 0 ? $", {Warnungen} Warnung{(Warnungen == 1 ? "" : "en")}" : "");
}
