using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Data.Dienste;

/// <summary>Analyse einer einzelnen Rechnungsdatei.</summary>
/// <param name="Pfad">Quelldatei.</param>
/// <param name="Dateiname">Anzeigename.</param>
/// <param name="Vorschlag">Der Auswertungsvorschlag.</param>
/// <param name="ERechnung">Erkannte E-Rechnung (XRechnung/ZUGFeRD) oder <c>null</c>.</param>
/// <param name="TextGelesen">Ob aus der Datei ueberhaupt ein Text lesbar war.</param>
public sealed record RechnungsAnalyse(
    string Pfad,
    string Dateiname,
    RechnungsVorschlag Vorschlag,
    ERechnungDaten? ERechnung,
    bool TextGelesen,
    bool DateiBereitsUebernommen,
    bool NummerVorhanden)
{
    /// <summary>Gibt an, ob die Datei als E-Rechnung erkannt wurde.</summary>
    public bool IstERechnung => ERechnung is not null;
}

/// <summary>Zahlungsangaben zur Uebernahme einer Rechnung.</summary>
/// <param name="Datum">Zahlungsdatum.</param>
/// <param name="Art">Zahlungsart.</param>
public sealed record UebernahmeZahlung(DateOnly Datum, Zahlungsart Art);

/// <summary>Ergebnis einer Kundenuebernahme.</summary>
/// <param name="Angelegt">Anzahl neu angelegter Kunden.</param>
/// <param name="Ergaenzt">Anzahl deren fehlende Angaben ergaenzt wurden.</param>
/// <param name="Uebersprungen">Anzahl uebersprungener Eintraege.</param>
public sealed record KundenUebernahmeErgebnis(int Angelegt, int Ergaenzt, int Uebersprungen);

/// <summary>Eine nach Pruefung in die Uebernahme gegebene Zeile: Daten plus bereits entschiedene Aktion.</summary>
/// <param name="Zeile">1-basierte Zeilennummer im Quelldokument.</param>
/// <param name="Daten">Gelesene Stammdaten.</param>
/// <param name="Aktion">In der Pruefung gewaehlte Aktion.</param>
/// <param name="VorhandenId">Kennung des gefundenen Bestandskunden bei <see cref="UebernahmeAktion.UebernehmenUndErgaenzen"/>, sonst <c>null</c>.</param>
public sealed record KundenUebernahmeAuswahl(int Zeile, KundenStammdaten Daten, UebernahmeAktion Aktion,
    Guid? VorhandenId);
