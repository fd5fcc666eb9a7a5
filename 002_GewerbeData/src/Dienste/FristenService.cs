/*
 * Builds the list of pending deadlines fresh on each call by reading the database, so nothing
 * about a deadline is ever stored. One call opens its own context and loads the company profile
 * and a map from customer id to display name. It then queries each source in turn and appends
 * Frist entries to one shared list. Contract dates, dunning proposals and tax dates are worked out
 * by Vertragstermine, Mahnwesen and Steuerkalender. The optional inbox service adds one summary
 * entry, and the finished list is sorted once at the end.
 */
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Termine;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Aus dem Buchungsstoff laufender Fristen. Sie wird nirgends <i>an</i>gelegt, sondern
/// bei jedem Abruf <i>berechnet</i>: offene Arbeit, angenommene Angebote und bestätigte
/// Aufträge, nachzufassende Angebote, Mahnungen und erwartete Zahlungen, zu bezahlende
/// Buchungen, Anliegen, Termine, Steuertermine und der Belegeingang. Eine erledigte Frist
/// verschwindet damit von selbst.
/// </summary>
public sealed class FristenService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly IUhr _uhr;
    /// <summary>
    /// May be null; then no inbox entry is ever produced.
    /// </summary>
    private readonly EingangService? _eingang;

    public FristenService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr,
        EingangService? eingang = null)
    {
        _fabrik = fabrik;
        _uhr = uhr;
        _eingang = eingang;
    }

    /// <summary>
    /// Alles, was aus den Büchern heraus auf eine Handlung wartet, bis tageVoraus Tage voraus,
    /// sortiert nach Datum, Uhrzeit und Art.
    ///
    /// Gibt es einen Eingangsdienst, kommen dessen neue Belege als eine Sammelfrist der Art
    /// Eingang hinzu.
    /// </summary>
    public async Task<IReadOnlyList<Frist>> LadenAsync(int tageVoraus = 30,
        CancellationToken ct = default)
    {
        // Each call gets its own context, which is disposed when the method returns, and every
        // query uses AsNoTracking, so no entities stay tracked between calls.
        await using var db = await _fabrik.CreateDbContextAsync(ct);
        var heute = _uhr.Heute;
        // Inclusive upper bound, for example heute plus the default 30 days. Most sources check
        // only this bound, so overdue items from before heute still appear.
        var bis = heute.AddDays(tageVoraus);

        // SingleAsync throws unless exactly one company profile row exists, so the whole call
        // fails without one.
        var firma = await db.Firmenprofile.AsNoTracking().SingleAsync(ct);
        var kunden = await db.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id,
            k => k.Anzeigename, ct);
        // Returns null both for a missing id and for an id with no matching customer.
        string? Kunde(Guid? id) => id is { } k ? kunden.GetValueOrDefault(k) : null;

        var liste = new List<Frist>();

        // Offene, noch nicht abgerechnete Arbeit ohne laufenden Timer, je Kunde gesammelt.
        var arbeitseintraege = await db.Arbeitseintraege.AsNoTracking()
            .Where(a => a.Status == ArbeitStatus.Unabgerechnet && a.RechnungId == null
                && a.TimerStartUtc == null)
            .ToListAsync(ct);
        foreach (var kundenArbeit in arbeitseintraege.GroupBy(a => a.KundeId))
        {
            var ältester = kundenArbeit.Min(a => a.Datum);
            // Fällig zum Ende des Monats, in dem der älteste Eintrag liegt.
            var monatEnde = new DateOnly(ältester.Year, ältester.Month, 1).AddMonths(1).AddDays(-1);
            // The amount is the group's summed Betrag, and the customer id doubles as the action
            // target for creating the invoice.
            liste.Add(new Frist(monatEnde, FristArt.RechnungStellen, $"Arbeit abrechnen: {Kunde(kundenArbeit.Key)}",
                $"{kundenArbeit.Count()} Einträge · {Geld.FormatMenge(kundenArbeit.Sum(a => a.Stunden))} h · seit {Geld.FormatDatum(ältester)}",
                kundenArbeit.Key, Kunde(kundenArbeit.Key), kundenArbeit.Sum(a => a.Betrag), FristAktion.RechnungAusArbeit, kundenArbeit.Key, "Rechnung erstellen"));
        }

        // Angenommene und versendete Angebote.
        var belege = await db.Belege.AsNoTracking()
            .Where(b => b.Typ == BelegTyp.Angebot
                && (b.Status == BelegStatus.Angenommen || b.Status == BelegStatus.Versendet))
            .ToListAsync(ct);

        // Welche Belege sind schon weitergeführt? Eine Rechnung oder ein Auftrag, der aus einem
        // Beleg entstanden ist, trägt ihn in QuellBelegId. Eine Abschlagsrechnung erledigt ihre
        // Quelle nicht, ein Auftrag im Entwurf ebenso wenig.
        var weitergefuehrt = await db.Belege.AsNoTracking()
            .Where(b => b.QuellBelegId != null
                && (b.Typ == BelegTyp.Rechnung
                    || b.Typ == BelegTyp.Auftragsbestaetigung && b.Status != BelegStatus.Entwurf))
            .Select(b => new { Quelle = b.QuellBelegId!.Value, b.Typ, b.Rechnungsart })
            .ToListAsync(ct);
        // A source counts as done once it has any invoice other than a partial one, or any
        // non-draft order; drafts were already excluded by the query. For example, an offer with
        // only two partial invoices stays open and lands in mitAbschlaegen.
        var erledigt = weitergefuehrt
            .Where(f => f.Typ == BelegTyp.Auftragsbestaetigung || f.Rechnungsart != Rechnungsart.Abschlag)
            .Select(f => f.Quelle).ToHashSet();
        // Quellen mit Abschlagsrechnungen: dort steht noch die Schlussrechnung aus.
        var mitAbschlaegen = weitergefuehrt
            .Where(f => f.Rechnungsart == Rechnungsart.Abschlag)
            .Select(f => f.Quelle).ToHashSet();

        // Confirmed orders are loaded separately from the offers above, because an order needs
        // invoicing whether or not it came from an offer.
        var auftraege = await db.Belege.AsNoTracking()
            .Where(b => b.Typ == BelegTyp.Auftragsbestaetigung && b.Status == BelegStatus.Bestaetigt)
            .ToListAsync(ct);

        // Angenommene Angebote und bestätigte Aufträge, die noch in Rechnung zu stellen sind.
        foreach (var auftrag in belege.Where(a => a.Status == BelegStatus.Angenommen)
            .Concat(auftraege)
            .Where(a => !erledigt.Contains(a.Id)))
        {
            // The final-invoice title wins over the type check, so an accepted offer with partial
            // invoices is also titled as Auftrag.
            var titel = mitAbschlaegen.Contains(auftrag.Id) ? "Auftrag " + auftrag.Nummer + ": Schlussrechnung stellen"
                : auftrag.Typ == BelegTyp.Angebot ? "Angebot " + auftrag.Nummer + " angenommen – Rechnung stellen"
                : "Auftrag " + auftrag.Nummer + " abrechnen";
            // Orders use the service end, then the service start, then the last change (converted
            // to local date) plus 14 days; offers always use the change date plus 14. No bis check
            // applies here, so these entries appear however far out their date lies.
            liste.Add(new Frist(
                auftrag.Typ == BelegTyp.Auftragsbestaetigung
                    ? auftrag.LeistungBis ?? auftrag.LeistungVon ?? DateOnly.FromDateTime(auftrag.GeaendertAm.ToLocalTime()).AddDays(14)
                    : DateOnly.FromDateTime(auftrag.GeaendertAm.ToLocalTime()).AddDays(14),
                FristArt.RechnungStellen,
                titel, auftrag.Betreff,
                auftrag.KundeId, Kunde(auftrag.KundeId), auftrag.SummeBrutto,
                FristAktion.RechnungAusAngebot, auftrag.Id,
                auftrag.Typ == BelegTyp.Angebot ? "Rechnung aus Angebot" : "Rechnung aus Auftrag"));
        }

        // Versendete Angebote, deren Gültigkeit im Zeitraum endet oder vor höchstens 30 Tagen
        // geendet hat: hier wird nachgefasst.
        foreach (var beleg in belege.Where(a => a.Status == BelegStatus.Versendet
            && a.GueltigBis is { } gueltig && gueltig >= heute.AddDays(-30) && gueltig <= bis))
        {
            // Only offers whose validity ends between 30 days ago and bis get here; the title
            // switches to "abgelaufen" once GueltigBis lies before heute.
            liste.Add(new Frist(
                beleg.GueltigBis!.Value,
                FristArt.Angebot,
                "Angebot " + beleg.Nummer + (beleg.GueltigBis < heute ? " abgelaufen – nachfassen" : " läuft ab – nachfassen"),
                beleg.Betreff,
                beleg.KundeId, Kunde(beleg.KundeId), beleg.SummeBrutto,
                FristAktion.BelegOeffnen, beleg.Id, "Öffnen"));
        }

        // Fällige wiederkehrende Rechnungen.
        var vertraege = await db.WiederkehrendeRechnungen.AsNoTracking()
            .Where(v => v.Aktiv && v.NaechstesDatum <= bis)
            .ToListAsync(ct);
        // The query only drops contracts whose next date lies past bis; which occurrences become
        // entries is left to Vertragstermine with heute and bis.
        foreach (var vertrag in vertraege)
            liste.AddRange(Vertragstermine.Fristen(vertrag, Kunde(vertrag.KundeId), heute, bis));

        // Offene Rechnungen: Mahnvorschläge nach den Mahnregeln der Firma, sonst die
        // erwartete Zahlung.
        var fälligeOffene = await db.Belege
            .Include(b => b.Zahlungen).AsNoTracking()
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Status == BelegStatus.Offen)
            .ToListAsync(ct);
        // All recorded reminders are passed on so Mahnwesen can tell which dunning level comes
        // next for each invoice.
        var bereitsGemahnt = await db.Mahnungen.AsNoTracking().ToListAsync(ct);
        // ToDictionary throws on a duplicate RechnungId, so this relies on at most one proposal
        // per invoice.
        var vorschläge = Mahnwesen.Vorschlaege(
            fälligeOffene.Select(r => (r, kunden.GetValueOrDefault(r.KundeId, "?"))), bereitsGemahnt,
            firma.Mahnregeln, heute).ToDictionary(v => v.RechnungId);
        // Open invoices without a due date produce no entry at all.
        foreach (var r in fälligeOffene.Where(r => r.FaelligAm is not null))
        {
            var faellig = r.FaelligAm!.Value;

            // Entries from a proposal skip the bis check and always appear.
            if (vorschläge.TryGetValue(r.Id, out var v))
            {
                // Die nächste Mahnstufe ist fällig: am Tag nach der letzten Frist oder, ohne
                // bisherige Mahnung, nach der eingestellten Wartezeit.
                if (v.Faellig)
                    liste.Add(new Frist(v.LetzteFrist?.AddDays(1) ?? faellig.AddDays(firma.MahnungNachTagen),
                        FristArt.Mahnung, $"{Mahnwesen.Bezeichnung(v.NaechsteStufe)} senden: {r.Nummer}",
                        v.Hinweis, r.KundeId, Kunde(r.KundeId), r.OffenerBetrag,
                        FristAktion.Mahnen, r.Id, "Mahnen"));
                else
                    // Gemahnt, aber die Frist der letzten Mahnung läuft noch.
                    liste.Add(new Frist(v.LetzteFrist ?? faellig, FristArt.Forderung,
                        "Zahlung überfällig: " + r.Nummer, v.Hinweis,
                        r.KundeId, Kunde(r.KundeId), r.OffenerBetrag,
                        FristAktion.BelegOeffnen, r.Id, "Öffnen"));
                // Skipping ahead keeps an invoice from getting both a dunning entry and an
                // expected-payment entry.
                continue;
            }

            // Ohne Mahnvorschlag bleibt die Frist an ihrem Fälligkeitstag.
            if (faellig <= bis)
                liste.Add(new Frist(faellig, FristArt.Forderung, "Zahlung erwartet: " + r.Nummer,
                    r.Betreff, r.KundeId, Kunde(r.KundeId), r.OffenerBetrag,
                    FristAktion.BelegOeffnen, r.Id, "Öffnen"));
        }

        // Unbezahlte, nicht stornierte Buchungen. Ohne eigene Fälligkeit zählt man zwei Wochen
        // vom Belegdatum an.
        var buchungen = await db.Buchungen.AsNoTracking()
            .Where(b => !b.Storniert && b.BezahltAm == null && b.Art == BuchungsArt.Ausgabe)
            .ToListAsync(ct);
        foreach (var b in buchungen)
        {
            // A bill dated on the 3rd with no due date of its own falls due on the 17th.
            var faellig = b.FaelligAm ?? b.Belegdatum.AddDays(14);
            if (faellig <= bis)
                liste.Add(new Frist(faellig, FristArt.EigeneZahlung, "Bezahlen: " + b.Partner,
                    b.Beschreibung, null, null, b.Brutto, FristAktion.AusgabeOeffnen, b.Id, "Öffnen"));
        }

        // Was auf Wiedervorlage gelegt ist oder einen Wunschtermin hat.
        var anliegen = await db.Anliegen.AsNoTracking()
            .Where(a => a.Status == AnliegenStatus.Neu || a.Status == AnliegenStatus.InBearbeitung
                || a.Status == AnliegenStatus.WartetAufKunde)
            .ToListAsync(ct);
        foreach (var a in anliegen)
        {
            // Wiedervorlage takes precedence only when it lies within the window. A request whose
            // Wiedervorlage lies past bis but whose Wunschtermin lies inside is listed under its
            // Wunschtermin.
            if (a.Wiedervorlage is { } wv && wv <= bis)
                liste.Add(new Frist(wv, FristArt.Anliegen, "Wiedervorlage: " + a.Titel,
                    $"{a.Nummer} · {Anliegen.Text(a.Status)}",
                    a.KundeId, Kunde(a.KundeId), null, FristAktion.AnliegenOeffnen, a.Id, "Öffnen"));
            else if (a.Wunschtermin is { } wt && wt <= bis)
                liste.Add(new Frist(wt, FristArt.Anliegen, "Wunschtermin: " + a.Titel,
                    $"{a.Nummer} · {Anliegen.Text(a.Status)}",
                    a.KundeId, Kunde(a.KundeId), null, FristAktion.AnliegenOeffnen, a.Id, "Öffnen"));
        }

        // Offene Termine bis zum Ende des Zeitraums, Serien mit jedem Vorkommen.
        var termine = await db.Termine.AsNoTracking()
            .Where(t => !t.Erledigt && t.Datum <= bis)
            .ToListAsync(ct);
        foreach (var t in termine)
        {
            // Contract appointments are grouped with billing deadlines; every other kind becomes a
            // general entry.
            var art = t.Art == TerminArt.RechnungStellen ? FristArt.RechnungStellen : FristArt.Termin;

            if (!t.IstSerie)
            {
                // One-off appointments keep their own date even when it is already past, since the
                // query caps only at bis.
                liste.Add(Eine(t.Datum));
                continue;
            }

            // Das letzte nicht erledigte Vorkommen vor heute erscheint noch einmal; die Tage
            // davor nicht. Für Termine der Art Fremd entfällt das.
            if (t.Art != TerminArt.Erinnerung)
            {
                // This scans from the day after ErledigtBis, or from the series start, up to
                // yesterday. Casting to DateOnly? makes an empty scan give null instead of
                // DateOnly's default value.
                var letzter = t.Vorkommen(t.ErledigtBis?.AddDays(1) ?? t.Datum, heute.AddDays(-1))
                    .Select(d => (DateOnly?)d).LastOrDefault();
                if (letzter is { } l && l < heute) liste.Add(Eine(l));
            }
            // Occurrences from heute to bis are listed unless marked done individually.
            foreach (var d in t.Vorkommen(heute, bis).Where(d => d >= heute && !t.IstErledigt(d)))
                liste.Add(Eine(d));

            // This local function captures the current t and art, so each series occurrence shares
            // the appointment's title, customer and kind and differs only in its date.
            Frist Eine(DateOnly d)
            {
                // For multi-day appointments the first part shows the end day, plus the end time
                // when set, followed by place and note. Blank parts are dropped, and an empty
                // result becomes null.
                var details = string.Join(" · ", new[]
                    {
                        t.DauerTage > 0 ? "bis " + d.AddDays(t.DauerTage).ToString("ddd, dd.MM.", Geld.De)
                            + (t.BisUhrzeit is { } bisUhrzeit ? " " + bisUhrzeit.ToString("HH:mm", Geld.De) : "") : null,
                        t.Ort, t.Notiz,
                    }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // The end time is passed separately only for single-day appointments; for
                // multi-day ones it already appears in the details.
                return new(d, art, t.Titel, details.Length > 0 ? details : null,
                    t.KundeId, Kunde(t.KundeId), null,
                    FristAktion.TerminOeffnen, t.Id, "Öffnen",
                    t.Uhrzeit, null, t.DauerTage > 0 ? null : t.BisUhrzeit);
            }
        }

        // Steuertermine der Firma, ab einer Woche zurück.
        foreach (var termin in Steuerkalender.Termine(firma.Steuertermine, heute.AddDays(-7), bis))
            liste.Add(new Frist(termin.Datum, FristArt.Steuer, termin.Titel, termin.Hinweis, null, null, null, FristAktion.Keine, null, ""));

        // Was der Eingangsordner meldet: eine Sammelzeile, nicht eine je Datei, fällig einen Tag
        // nach dem ältesten Eingang.
        var eingang = _eingang?.Liste();
        // The entry falls due one day after the oldest arrival. The details name at most three
        // files and add an ellipsis when there are more.
        if (eingang is { Count: > 0 })
            liste.Add(new Frist(
                DateOnly.FromDateTime(eingang.Min(d => d.Eingegangen)).AddDays(1),
                FristArt.Eingang,
                eingang.Count == 1 ? "1 neuer Beleg im Eingang" : $"{eingang.Count} neue Belege im Eingang",
                string.Join(", ", eingang.Take(3).Select(d => d.Dateiname)) + (eingang.Count > 3 ? " …" : ""),
                null, null, null,
                FristAktion.EingangOeffnen, null, "Belege erfassen"));

        // Null times sort before set ones under the default comparer, so all-day entries come
        // first within a day, and ties are broken by the enum order of Art.
        return liste
            .OrderBy(f => f.Datum)
            .ThenBy(f => f.Uhrzeit)
            .ThenBy(f => f.Art)
            .ToList();
    }
}
