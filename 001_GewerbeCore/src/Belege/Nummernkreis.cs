/*
 * Holds data for suggesting a year's next invoice number: an existing number with its date, a
 * suggestion in the current sequence, in a new format and optionally in a recognised older
 * pattern, and an exception carrying that suggestion.
 */
namespace Gewerbe.Core.Belege;

/// <summary>Eine vorhandene Rechnungsnummer und ihr Datum.</summary>
public sealed record VorhandeneNummer(string Nummer, DateOnly Datum);

/// <summary>
/// Nummernvorschlag für die nächste Rechnung eines Jahres: in der bisherigen Folge, im neuen Format und,
/// falls ein altes Muster erkannt wurde, auch in diesem.
/// </summary>
public sealed record NummernfolgeVorschlag(int Jahr, string NaechsteBisher, string Beispiel, int LetzteNummer,
    string NaechsteNeuesFormat, string? AltesMuster, string? NaechsteAltesFormat)
{
    /// <summary>
    /// True only when both the old pattern and a next number in it are present.
    /// </summary>
    public bool AltesFormatMoeglich => AltesMuster is not null && NaechsteAltesFormat is not null;
}

/// <summary>Ausnahme mit dem berechneten Vorschlag, damit die Oberfläche ihn anzeigen kann.</summary>
public sealed class NummernfolgeException(string text, NummernfolgeVorschlag vorschlag)
    : Gewerbe.Core.Allgemein.GeschaeftsregelException(text)
{
    public NummernfolgeVorschlag Vorschlag { get; } = vorschlag;
}
