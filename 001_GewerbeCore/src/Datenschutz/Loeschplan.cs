using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Datenschutz;

/// <summary>„Vorgang“ der deutschen gewerblichen Buchhaltung: alle durch dasselbe Projekt oder dieselbe Rechnungsnummer verbundenen Belege. Daraus folgt, warum Löschung nur für einen vollständigen Vorgang mit feststehender Frist möglich ist — <i>DSGVO Löschung</i>, <i>GoBD Verfahrensdokumentation</i>, <i>Datenzugriff anbieten</i>.</summary>
public sealed record Vorgang(
    IReadOnlyList<Guid> BelegIds,
    DateOnly? AufbewahrenBis,
    bool Laufend,
    bool HatRechnung)
{
    /// <summary>True wenn die Aufbewahrungsfrist am übergebenen Datum abgelaufen ist.</summary>
    public bool Abgelaufen(DateOnly heute) => AufbewahrenBis is { } b && Aufbewahrung.Abgelaufen(b, heute);
}

/// <summary>Ergebnis der Antragsprüfung: was gelöscht wird, was gesperrt bleibt und warum (<i>DSGVO Löschung</i>, <i>Datenschutz Aufbewahrung</i>, <i>Mitarbeiter-Dashboard Löschung prüfen</i>).</summary>
public sealed record LoeschPlan(
    string Kunde,
    bool Moeglich,
    string? Hinderungsgrund,
    IReadOnlyList<string> SofortLoeschen,
    IReadOnlyList<string> Gesperrt,
    DateOnly? GesperrtBis)
{
    /// <summary>Alles (auch Rechnungen) wird sofort gelöscht.</summary>
    public bool Vollstaendig => Moeglich && Gesperrt.Count == 0;

    /// <summary>Satz für das Ablaufdiagramm — getrennte Fristen beim unvollständigen Vorgang ausdrücklich benannt.</summary>
    public string Zusammenfassung => Moeglich
        ? Vollstaendig
            ? $"Für {Kunde} besteht keine Aufbewahrungspflicht (mehr). Alle Daten werden endgültig gelöscht."
            : $"Sofort gelöscht werden Kontaktdaten und alles ohne Aufbewahrungspflicht. Rechnungen und andere aufbewahrungspflichtige Unterlagen bleiben gesperrt bis {Geld.FormatDatum(GesperrtBis!.Value)} (Art. 17 Abs. 3 lit. b, Art. 18 DSGVO) und werden danach mit der Fristenbereinigung gelöscht."
        : Hinderungsgrund ?? "Der Löschantrag kann gerade nicht umgesetzt werden.";
}

/// <summary>Eine Position der Aufbewahrungsfristen-Übersicht — jede aufbewahrungspflichtige Tatsache mit ihrem Fälligkeitsdatum, bevor sie gelöscht oder ersetzt wird (<i>Systemadministrator Aufbewahrungsfristen anzeigen</i>).</summary>
public sealed record FristPosten(
    string Schluessel,
    string Art,
    string Bezeichnung,
    string? Kunde,
    DateOnly? Datum,
    decimal? Betrag,
    int Jahre,
    DateOnly AufbewahrtBis,
    string Details,
    string Fingerabdruck)
{
    /// <summary>Volltextsuche über Art, Bezeichnung, Kunde, Details, Datum und Betrag (Groß-/Kleinschrift egal).</summary>
    public bool Passt(string? suche) =>
        string.IsNullOrWhiteSpace(suche)
        || new[] { Art, Bezeichnung, Kunde ?? "", Details, Datum?.ToString("dd.MM.yyyy") ?? "", Betrag is { } b ? Geld.Format(b) : "" }
            .Any(t => t.Contains(suche.Trim(), StringComparison.CurrentCultureIgnoreCase));
}

/// <summary>Ergebnis der Fristenbereinigung — die Anzahl der gelöschten Einträge je Art und Hinweise (<i>Systemadministrator Lösch-Scans anzeigen</i>).</summary>
public sealed record FristErgebnis(
    int Vorgaenge,
    int Fahrten,
    int Bankumsaetze,
    int Dateien,
    int KundenGeloescht,
    IReadOnlyList<string> Hinweise);
