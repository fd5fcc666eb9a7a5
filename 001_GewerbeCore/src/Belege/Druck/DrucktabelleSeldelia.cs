namespace Gewerbe.Core.Belege.Druck;

/// <summary>
/// Eine druckfertige Zeile — alle Werte schon als Text aufbereitet.
/// </summary>
/// <param name="Pos">Position.</param>
/// <param name="Bezeichnung">Bezeichnung.</param>
/// <param name="Beschreibung">Beschreibung.</param>
/// <param name="Menge">Menge.</param>
/// <param name="Einheit">Einheit.</param>
/// <param name="Einzelpreis">Einzelpreis.</param>
/// <param name="Gesamt">Gesamt.</param>
/// <param name="UstSatz">USt-Satz.</param>
public sealed record DruckPosition(
    string Pos,
    string Bezeichnung,
    string Beschreibung,
    string Menge,
    string Einheit,
    string Einzelpreis,
    string Gesamt,
    string UstSatz
);

/// <summary>
/// Eine Zeile des Summenblocks — der Betrag schon als Text aufbereitet.
/// </summary>
/// <param name="Bezeichnung">Bezeichnung.</param>
/// <param name="Betrag">Betrag.</param>
/// <param name="Hervorgehoben">Wahr, wenn die Zeile hervorgehoben gedruckt wird.</param>
public sealed record DruckSummenzeile(
    string Bezeichnung,
    string Betrag,
    bool Hervorgehoben = false);
