namespace Gewerbe.Core.Termine;

/// <summary>
/// Eine Frist mit Fälligkeit: was ansteht und was ausgelöst wird.
/// Bewusst flach: ein Datum, ein Zweck, eine Aktion - nichts dazwischen.
/// </summary>
/// <param name="Datum">
/// Fälligkeitsdatum. Kalenderzeit, kein Zeitzonenbegriff.
/// </param>
/// <param name="Art">Was für eine Frist das ist.</param>
/// <param name="Titel">Worum es geht, in einem Satz.</param>
/// <param name="Details">
/// Kontext darunter: ein Betrag, ein Zeitraum, der Stand der Dinge.
/// </param>
/// <param name="KundeId">
/// Kunde, null lässt die Person offen. Eine Steuerfrist hat keinen.
/// </param>
/// <param name="Kunde">
/// Der auflösbare Name, fertig für Filter, Suche und Anzeige.
/// </param>
/// <param name="Betrag">Geldbetrag, null bei reinen Terminen.</param>
/// <param name="Aktion">Was die Ein-Klick-Taste auslöst.</param>
/// <param name="BezugId">Belegkopf-Id des passenden Aktionsziels.</param>
/// <param name="AktionText">
/// Beschriftung der Klick-Stelle, z.B. "Rechnung stellen" oder "Öffnen".
/// </param>
/// <param name="Uhrzeit">
/// Startzeit eines Termins, null für ganztägige und Belegfristen.
/// </param>
/// <param name="Serie">
/// Die wiederkehrende Rechnung, aus der die Frist kommt.
/// </param>
/// <param name="BisUhrzeit">
/// Endzeit eines Termins, null wenn keine angegeben ist.
/// </param>
/// <remarks>
/// Ein Datensatz: <c>with</c> erzeugt eine veränderte Kopie, zwei Listen mit
/// denselben Fristen sind sofort gleich.
/// </remarks>
public sealed record Frist(
    DateOnly Datum,
    FristArt Art,
    string Titel,
    string Details,
    Guid? KundeId,
    string Kunde,
    decimal? Betrag,
    FristAktion Aktion,
    Guid? BezugId,
    string AktionText,
    TimeOnly? Uhrzeit = null,
    FristSerie? Serie = null,
    TimeOnly? BisUhrzeit = null)
{
    /// <summary>
    /// Dringlichkeit relativ zu einem Stichtag.
    /// </summary>
    public Dringlichkeit Dringlichkeit(DateOnly heute) =>
        Datum < heute ? global::Gewerbe.Core.Termine.Dringlichkeit.Ueberfaellig :
        Datum == heute ? global::Gewerbe.Core.Termine.Dringlichkeit.Heute :
        Datum <= heute.AddDays(7) ? global::Gewerbe.Core.Termine.Dringlichkeit.DieseWoche :
        global::Gewerbe.Core.Termine.Dringlichkeit.Spaeter;

    /// <summary>Was als Nächstes ansteht, als Satz für die Tabelle.</summary>
    public static string Text(FristArt art) => art switch
    {
        FristArt.RechnungStellen => "Rechnung stellen",
        FristArt.Forderung => "Zahlungseingang",
        FristArt.Mahnung => "Mahnen",
        FristArt.EigeneZahlung => "Selbst zahlen",
        FristArt.Angebot => "Angebot",
        FristArt.Termin => "Termin",
        FristArt.Anliegen => "Anliegen",
        FristArt.Steuer => "Steuer",
        FristArt.Eingang => "Belegeingang",
        _ => art.ToString()
    };
}
