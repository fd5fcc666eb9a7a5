namespace Gewerbe.Core.Termine;

/// <summary>Ein Eintrag im Kalender: ein Tag innerhalb eines Termins bzw. einer Fristenzeile.</summary>
/// <param name="Tag">Der Kalendertag, an dem dieser Eintrag erscheint.</param>
/// <param name="Beginn">Erster Tag der Spanne, der zu diesem Eintrag gehört.</param>
/// <param name="Von">Uhrzeit Beginn, sonst null (ganztägig / ohne Uhrzeit).</param>
/// <param name="Bis">Uhrzeit Ende, sonst null.</param>
/// <param name="Titel">Titel bzw. Vorgangstext.</param>
/// <param name="Details">Ort, Kunde, Rechnungsnummer.</param>
/// <param name="Art">Art des Eintrags.</param>
/// <param name="Erledigt">Der Eintrag ist erledigt.</param>
/// <param name="Fortsetzung">Der Eintrag setzt eine Spanne fort, die vor diesem Tag begonnen hat.</param>
/// <param name="TerminId">Bezug zu einem Kalendertermin; null bei anderen Quellen.</param>
/// <param name="Serie">Der Termin ist eine Serie.</param>
/// <param name="Frist">Die zugehörige Frist, sonst null.</param>
/// <param name="Kunde">Kundenname, sonst null.</param>
public sealed record KalenderEintrag(
    DateOnly Tag,
    DateOnly Beginn,
    TimeOnly? Von,
    TimeOnly? Bis,
    string Titel,
    string Details,
    FristArt Art,
    bool Erledigt,
    bool Fortsetzung = false,
    Guid? TerminId = null,
    bool Serie = false,
    Frist? Frist = null,
    string? Kunde = null);
