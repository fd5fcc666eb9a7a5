namespace Gewerbe.Data.Dienste;

/// <summary>
/// Anzeige-Eintrag eines Dokuments, das einer Buchung angehängt ist.
/// </summary>
public sealed record BelegDatei(
Guid Id,
string Dateiname,
string MimeType,
long Groesse,
DateTime ArchiviertAm)
{
}
