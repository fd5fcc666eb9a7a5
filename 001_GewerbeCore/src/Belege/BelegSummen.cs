/*
 * Computes the rounded net amount of each invoice or quote position and sums positions into net,
 * tax and gross totals with a tax breakdown. BelegPosition validates and stores a position's raw
 * values and its rounded net amount. BelegSummenBerechnung groups position nets by tax category
 * and rate, taxes each group once and adds the group results. Saved positions and unsaved
 * PositionDaten go through the same grouping method, so previews and stored documents are totalled
 * by the same rules. Steuertexte supplies the exemption sentence for the document when the
 * business is a small business.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>Wiederverwendbare Freitexte für die Steuer-Zeilen auf Belegen.</summary>
public static class Steuertexte
{
    public const string Kleinunternehmer =
        "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.";

    /// <summary>Hinweis-Text für das PDF: bei Kleinunternehmer der § 19-Satz, sonst <see langword="null"/>.</summary>
    public static string? Hinweis(bool kleinunternehmer) => kleinunternehmer ? Kleinunternehmer : null;
}

/// <summary>Ungerundete Position – Quelle für Beleg-Übernahmen und Live-Vorschau (Entwurf 0.6.0).</summary>
public sealed record PositionDaten(
    string Bezeichnung,
    string Beschreibung,
    decimal Menge,
    string Einheit,
    decimal Einzelpreis,
    decimal RabattProzent,
    decimal UstSatz,
    UstKategorie UstKategorie,
    Guid? ArtikelId = null,
    /// <summary>§ 14 Abs. 5 S. 2 UStG – Verweis auf den teilberechneten Vorbeleg für Schluss(teil)rechnungen.</summary>
    Guid? AbzugVonBelegId = null);

public sealed class BelegPosition : Entitaet
{
    /// <summary>
    /// Private parameterless constructor, so outside code can only create positions through the
    /// internal constructor, which validates the data.
    /// </summary>
    private BelegPosition() { }

    internal BelegPosition(Guid belegId, int reihenfolge, PositionDaten daten)
    {
        BelegId = belegId;
        // All fields except BelegId are set through Uebernehme, so new and edited positions get
        // the same checks, trimming and rounding.
        Uebernehme(reihenfolge, daten);
    }

    public Guid BelegId { get; private set; }
    public int Reihenfolge { get; private set; }
    public string Bezeichnung { get; private set; } = "";
    public string? Beschreibung { get; private set; }
    public decimal Menge { get; private set; }
    public string Einheit { get; private set; } = "";
    public decimal Einzelpreis { get; private set; }
    public decimal RabattProzent { get; private set; }
    /// <summary>USt-Satz der Position (0 % bei Kleinunternehmer).</summary>
    public decimal UstSatz { get; private set; }
    public UstKategorie UstKategorie { get; private set; }
    /// <summary>Gespeichert – netto, bereits gerundet (0.5.4).</summary>
    public decimal Gesamt { get; private set; }

    public Guid? ArtikelId { get; private set; }

    /// <summary>§ 14 Abs. 5 S. 2 UStG – für Schluss(teil)rechnungen der Verweis auf den Vorbeleg.</summary>
    public Guid? AbzugVonBelegId { get; private set; }

    /// <summary>Abzugszeile einer Schlussrechnung (verweist auf die abgezogene Abschlagsrechnung).</summary>
    public bool IstAbzug => AbzugVonBelegId is not null;

    /// <summary>Die rohen Positionswerte – für den Positions-Dialog (Bearbeiten) 0.6.0.</summary>
    public PositionDaten AlsDaten() =>
        new(Bezeichnung, Beschreibung!, Menge, Einheit, Einzelpreis, RabattProzent, UstSatz,
            UstKategorie, ArtikelId, AbzugVonBelegId);

    /// <summary>
    /// Both checks run before any property is assigned, so rejected input leaves an existing
    /// position unchanged.
    /// </summary>
    internal void Uebernehme(int reihenfolge, PositionDaten d)
    {
        // The bounds are inclusive: 0 and 100 are accepted, and a 100 % discount gives a net
        // amount of 0.
        if (d.RabattProzent is < 0 or > 100)
            throw new GeschaeftsregelException("Der Rabatt muss zwischen 0 und 100 % liegen.");
        if (d.UstSatz is < 0 or > 100)
            throw new GeschaeftsregelException("Der USt-Satz muss zwischen 0 und 100 % liegen.");
        Reihenfolge = reihenfolge;
        Bezeichnung = d.Bezeichnung.Trim();
        // Blank descriptions become null. Only trailing whitespace is removed, so leading
        // indentation is kept.
        Beschreibung = string.IsNullOrWhiteSpace(d.Beschreibung) ? null : d.Beschreibung.TrimEnd();
        Menge = d.Menge;
        Einheit = d.Einheit.Trim();
        Einzelpreis = d.Einzelpreis;
        RabattProzent = d.RabattProzent;
        // Category E always stores a 0 % rate, whatever rate was passed in.
        UstSatz = d.UstKategorie == UstKategorie.E ? 0m : d.UstSatz;
        UstKategorie = d.UstKategorie;
        ArtikelId = d.ArtikelId;
        AbzugVonBelegId = d.AbzugVonBelegId;
        // Stored net amount, computed from the values just assigned. Totals later read this value
        // instead of recomputing it.
        Gesamt = BelegSummenBerechnung.PositionsGesamt(Menge, Einzelpreis, RabattProzent);
    }
}

/// <summary>
/// One tax group: category, rate, the sum of its position nets, and the tax rounded once for that
/// sum.
/// </summary>
public sealed record SteuerZeile(UstKategorie Kategorie, decimal Satz, decimal Basis, decimal Steuer);

/// <summary>Beleg-Summen mit aufgeschlüsselter Umsatzsteuer (seit 0.5.4).</summary>
public sealed record BelegSummen(decimal Netto, decimal Steuer, decimal Brutto,
    IReadOnlyList<SteuerZeile> SteuerZeilen)
{
    /// <summary>Null-Objekt statt null.</summary>
    public static BelegSummen Null { get; } =
        new(0m, 0m, 0m, Array.Empty<SteuerZeile>());
}

/// <summary>Belegrechnung seit 0.5.4: Netto je Position (gerundet) → Steuer je (Kategorie, Satz)-Gruppe
/// auf die Summe der Netto-Werte (gerundet) → Summen = Summe der Gruppenwerte.</summary>
public static class BelegSummenBerechnung
{
    /// <summary>
    /// Example: quantity 3, price 19.99 and 10 % discount give 3 × 19.99 × 0.9 = 53.973 before
    /// Geld.Runden. Quantity and price are not range-checked here.
    /// </summary>
    public static decimal PositionsGesamt(decimal menge, decimal einzelpreis, decimal rabattProzent) =>
        Geld.Runden(menge * einzelpreis * (1m - rabattProzent / 100m));

    /// <summary>Funktional – einheitlich für gespeicherte und vorlaufende Positionen.</summary>
    public static BelegSummen Berechne(
        IEnumerable<(decimal Gesamt, UstKategorie Kategorie, decimal Satz)> positionen)
    {
        // Gruppierung je (Kategorie, Satz), Kategorie E immer mit 0 %, absteigend nach Satz sortiert.
        // Die Kategorie wird auch im Zeilen-Ergebnis durchgereicht.
        List<SteuerZeile> zeilen = positionen
            .GroupBy(p => (p.Kategorie, Satz: p.Kategorie == UstKategorie.E ? 0m : p.Satz))
            .OrderByDescending(g => g.Key.Satz)
            .Select(g =>
            {
                // The group base adds the already rounded position nets.
                decimal basis = g.Sum(p => p.Gesamt);
                // Tax is rounded once per group, not per position. Two positions of 0.05 at 19 %
                // are rounded once as 0.019, not twice as 0.0095.
                decimal steuer = Geld.Runden(basis * g.Key.Satz / 100m);
                return new SteuerZeile(g.Key.Kategorie, g.Key.Satz, basis, steuer);
            })
            .ToList();
        // Totals are sums of the group values, so gross always equals net plus tax. Empty input
        // gives zero totals and an empty list.
        decimal netto = zeilen.Sum(z => z.Basis);
        decimal steuer = zeilen.Sum(z => z.Steuer);
        return new BelegSummen(netto, steuer, netto + steuer, zeilen);
    }

    /// <summary>
    /// Uses the stored net amount and rate, which Uebernehme has already rounded and set to 0 % for
    /// category E.
    /// </summary>
    public static BelegSummen Berechne(IEnumerable<BelegPosition> positionen) =>
        Berechne(positionen.Select(p => (p.Gesamt, p.UstKategorie, p.UstSatz)));

    /// <summary>Ungespeicherte Positionen (z.B. Rechnung aus einem Angebot, noch keine Ids) – mit denselben
    /// Regeln wie gespeicherte.</summary>
    public static BelegSummen Berechne(IEnumerable<PositionDaten> positionen) =>
        Berechne(positionen.Select(p =>
            (PositionsGesamt(p.Menge, p.Einzelpreis, p.RabattProzent), p.UstKategorie, p.UstSatz)));
}
