/*
 * Holds the statutory retention periods in years, their notice texts, and the deadline logic for
 * linked documents. Vorgaenge groups documents into chains with a union-find over their ids, using
 * each document's source reference and any extra id pairs. For each chain it picks 8 or 6 years
 * and takes the deadline from Ende. Abgelaufen compares strictly, so a document is due for
 * deletion only from the day after that deadline.
 */
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Datenschutz;

/// <summary>Gesetzliche Aufbewahrungsfristen (§ 147 AO, § 14b UStG).</summary>
public static class Aufbewahrung
{
    /// <summary>Aufbewahrungsfrist für Buchungsbelege und Kontoauszüge in Jahren.</summary>
    public const int JahreBuchungsbeleg = 8;

    /// <summary>Aufbewahrungsfrist für sonstige Geschäftsbriefe in Jahren.</summary>
    public const int JahreGeschaeftsbrief = 6;

    /// <summary>Aufbewahrungsfrist für Bücher und Aufzeichnungen in Jahren.</summary>
    public const int JahreAufzeichnung = 10;

    /// <summary>Aufbewahrungsfrist für Kontoauszüge in Jahren.</summary>
    public const int JahreKontoauszug = 8;

    /// <summary>Rechtstext der Aufbewahrungspflichten.</summary>
    public const string Einleitung =
        "Josta bewahrt Ihre Unterlagen so lange auf, wie das Steuerrecht es verlangt (§ 147 AO, § 14b UStG – auch für Kleinunternehmer):";

    /// <summary>Hinweis zur längsten Frist geschlossener Vorgänge.</summary>
    public const string Zusammengehoerig =
        "Gehören Unterlagen zusammen (z. B. Angebot, Rechnung und Mahnung), gilt für alle die längste Frist.";

    /// <summary>Hinweis zur Löschung nach Ablauf der Fristen.</summary>
    public const string Loeschen =
        "Danach dürfen und sollen sie gelöscht werden – Josta löscht aber nie von selbst, sondern zeigt Ihnen alles Fällige in der Fristenbereinigung an.";

    /// <summary>Hinweis zu Beginn und Ende einer Frist.</summary>
    public const string Fristbeginn =
        "Jede Frist beginnt mit dem Ende des Kalenderjahres der letzten Eintragung (z. B. der letzten Zahlung oder Mahnung) und endet am 31. Dezember des letzten Fristjahres.";

    /// <summary>Die Regeln als Textzeilen („Jahre – Beschreibung“).</summary>
    public static IEnumerable<string> RegelZeilen => Regeln.Select(r => $"{r.Jahre} Jahre – {r.Beschreibung}");

    /// <summary>Stichtag einer Frist: Jahresende nach deren Ablauf (s. <see cref="Aufbewahrung"/>).</summary>
    public static DateOnly Ende(int letztesJahr, int jahre) => new(letztesJahr + jahre, 12, 31);

    /// <summary>Ist eine Frist zu diesem Tag abgelaufen (löschfällig)?</summary>
    public static bool Abgelaufen(DateOnly ende, DateOnly heute) => ende < heute;

    /// <summary>Die Rechtstexte zu den Aufbewahrungsfristen.</summary>
    public static IReadOnlyList<(int Jahre, string Beschreibung)> Regeln { get; } =
    [
        (JahreAufzeichnung, "Bücher und Aufzeichnungen: Fahrtenbuch, EÜR und Buchungsjournal (EÜR und Journal löscht Josta nicht)"),
        (JahreBuchungsbeleg, "Buchungsbelege: Rechnungen mit allem, was dazugehört (Storno, Rechnungskorrektur, Zahlungen, Mahnungen, Leistungsnachweise, Anlagen, E-Mail-Kopien), Kontoauszüge und Bankumsätze, Belege Ihrer Ausgaben (erhaltene Rechnungen, Quittungen – löscht Josta nicht)"),
        (JahreGeschaeftsbrief, "Geschäftsbriefe: Angebote und Auftragsbestätigungen, aus denen keine Rechnung wurde"),
    ];

    /// <summary>Hängt verbundene Belege zu Vorgängen zusammen und gibt je Vorgang die verbindliche Frist
    /// zurück – gezählt ab dem letzten Jahr im Vorgang (8 Jahre, wenn irgendein Beleg ein Buchungsbeleg ist);
    /// offene Vorgänge haben kein Fristende.</summary>
    public static IReadOnlyList<Vorgang> Vorgaenge(
        IReadOnlyCollection<BelegFrist> belege,
        IEnumerable<(Guid A, Guid B)>? verbindungen = null)
    {
        // Each document starts as its own root; ToDictionary throws if two documents share an id.
        var eltern = belege.ToDictionary(b => b.Id, b => b.Id);

        // Finds the root and halves the path on the way, pointing each visited id at its
        // grandparent, so later lookups get shorter.
        Guid W(Guid id) { while (eltern[id] != id) id = eltern[id] = eltern[eltern[id]]; return id; }
        void Verbinde(Guid a, Guid b)
        {
            // Pairs with an id outside the collection are ignored, so a chain is not joined
            // through a missing document. The root of a is hung under the root of b; if both
            // already share a root, this assigns the root to itself and changes nothing.
            if (eltern.ContainsKey(a) && eltern.ContainsKey(b)) eltern[W(a)] = W(b);
        }

        foreach (var b in belege) if (b.QuellBelegId is { } q) Verbinde(b.Id, q);
        // A null list of extra pairs counts as empty.
        foreach (var (a, b) in verbindungen ?? []) Verbinde(a, b);

        // Documents with the same final root form one chain; GroupBy keeps the order in which
        // chains first appear in the input.
        return belege.GroupBy(b => W(b.Id)).Select(g =>
        {
            var glieder = g.ToList();
            // A single unfinalised document (a draft) keeps the whole chain open and without a
            // deadline.
            var offen = glieder.Any(b => !b.Festgeschrieben);
            // One type other than offer or order confirmation makes the whole chain a booking
            // document; for example, an offer plus an invoice gets 8 years, while an offer alone
            // gets 6.
            var buchungsbeleg = glieder.Any(b => b.Typ is not (BelegTyp.Angebot or BelegTyp.Auftragsbestaetigung));
            var jahre = buchungsbeleg ? Aufbewahrung.JahreBuchungsbeleg : Aufbewahrung.JahreGeschaeftsbrief;
            // Counts from the latest year in the chain; for example, members last touched in years
            // Y and Y+2 with 8 years end on December 31 of Y+10.
            DateOnly? ende = offen ? null : Aufbewahrung.Ende(glieder.Max(b => b.LetztesJahr), jahre);
            return new Vorgang(glieder.Select(b => b.Id).ToList(), ende, offen, buchungsbeleg);
        }).ToList();
    }
}

/// <summary>Ein Beleg mit den Aufbewahrungsdaten (<see cref="Aufbewahrung"/>).</summary>
/// <param name="LetztesJahr">Laufendes Jahr für Entwürfe; Festschreibungsjahr sonst.</param>
public sealed record BelegFrist(
    Guid Id,
    Guid? QuellBelegId,
    BelegTyp Typ,
    bool Festgeschrieben,
    int LetztesJahr);
