using Gewerbe.Core.Finanzen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Einzelne Zeile der Buchungsliste. Aus der Buchung samt Kategorie und Belegzahl aufgebaut.
/// </summary>
public sealed record BuchungListenEintrag(
Guid Id,
string Nummer,
BuchungsArt Art,
DateOnly Belegdatum,
string Partner,
string Beschreibung,
string Kategorie,
decimal Brutto,
DateOnly? BezahltAm,
DateOnly? FaelligAm,
bool Storniert,
int Belege,
bool IstERechnung,
string Infotext = null)
{
	/// <summary>Bezeichnung der EÜR-Kategorie.</summary>
	public string KategorieText => EuerKategorien.Finde(Kategorie).Bezeichnung;
}
