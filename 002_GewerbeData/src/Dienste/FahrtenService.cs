/*
 * Manages vehicles and trips for the logbook, and each public method opens its own database
 * context from the factory, so no tracked state carries over between calls. Trips are created and
 * edited behind a date check and a vehicle check, locked up to a date, or generated from work-log
 * entries. A trip counts as booked only while its linked booking is not cancelled, and
 * GueltigGebuchtAsync makes that call for the list, the preview and the booking.
 * PauschaleBuchenAsync reads the unbooked business trips and the rate, renders the PDF, then
 * passes the booking service a callback that re-reads the same data before it marks the trips as
 * booked.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;
using static Gewerbe.Core.Belege.Druck.Dateinamen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Fahrten und Fahrtenbuch: erfassen, bearbeiten, festschreiben, aus dem Arbeitsprotokoll übernehmen
/// und – für Privatfahrzeuge – die Kilometerpauschale als Eigenbeleg in die Ausgaben buchen.
/// </summary>
public sealed class FahrtenService(
    IDbContextFactory<GewerbeDbContext> fabrik,
    BuchungService buchungen,
    IBerichtPdfErzeuger berichte,
    Tresor tresor,
    IUhr uhr)
{
    /// <summary>
    /// Name given to the vehicle that StandardFahrzeugAsync creates when no active vehicle exists.
    /// </summary>
    public const string StandardFahrzeug = "Privat-PKW";

    /// <summary>
    /// Archived vehicles are left out unless mitArchivierten is true, and the result is sorted by
    /// Bezeichnung.
    /// </summary>
    public async Task<IReadOnlyList<Fahrzeug>> FahrzeugeAsync(bool mitArchivierten = false, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        return await ctx.Fahrzeuge.AsNoTracking()
            .Where(f => mitArchivierten || !f.Archiviert)
            .OrderBy(f => f.Bezeichnung)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Das erste aktive Fahrzeug – legt einen Privat-PKW an, wenn noch keines vorhanden ist, damit die
    /// kleine Praxis ohne Flottenverwaltung auskommt.
    /// </summary>
    public async Task<Guid> StandardFahrzeugAsync(CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Sorting by Bezeichnung makes the choice repeatable: the alphabetically first
        // non-archived vehicle wins.
        var vorhanden = await ctx.Fahrzeuge.Where(f => !f.Archiviert).OrderBy(f => f.Bezeichnung)
            .FirstOrDefaultAsync(ct);
        if (vorhanden is not null)
        {
            return vorhanden.Id;
        }
        // The new vehicle is active, so later calls find it and return its id rather than creating
        // another.
        var neu = new Fahrzeug(StandardFahrzeug, null, FahrzeugArt.Privatfahrzeug);
        ctx.Fahrzeuge.Add(neu);
        await ctx.SaveChangesAsync(ct);
        return neu.Id;
    }

    /// <summary>
    /// A null id creates a vehicle. Any other id must exist, because SingleAsync throws when no row
    /// matches.
    /// </summary>
    public async Task<Guid> FahrzeugSpeichernAsync(Guid? id, string bezeichnung, string? kennzeichen, FahrzeugArt art, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        Fahrzeug fahrzeug;
        if (id is { } vorhanden)
        {
            fahrzeug = await ctx.Fahrzeuge.SingleAsync(x => x.Id == vorhanden, ct);
            fahrzeug.Setze(bezeichnung, kennzeichen, art);
        }
        else
        {
            fahrzeug = new Fahrzeug(bezeichnung, kennzeichen, art);
            ctx.Fahrzeuge.Add(fahrzeug);
        }
        await ctx.SaveChangesAsync(ct);
        return fahrzeug.Id;
    }

    public async Task<IReadOnlyList<FahrtListenEintrag>> ListeAsync(DateOnly von, DateOnly bis, Guid? fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Both ends of the date range are inclusive. A null fahrzeugId lists the trips of every
        // vehicle.
        var fahrten = await ctx.Fahrten.AsNoTracking()
            .Where(f => f.Datum >= von && f.Datum <= bis && (fahrzeugId == null || f.FahrzeugId == fahrzeugId))
            .ToListAsync(ct);
        var gebucht = await GueltigGebuchtAsync(ctx, fahrten, ct);
        // Customer names come from one query. A trip whose customer is no longer found shows no
        // name.
        var kundenIds = fahrten.Where(f => f.KundeId.HasValue).Select(f => f.KundeId!.Value).Distinct().ToList();
        var kunden = await ctx.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id))
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        // Newest trips come first. Within a day, trips sort by start reading and then by creation
        // time, and trips without a start reading sort last because null compares lowest.
        return fahrten.OrderByDescending(f => f.Datum).ThenByDescending(f => f.KmStart).ThenByDescending(f => f.ErstelltAm)
            .Select(f => new FahrtListenEintrag(f.Id, f.FahrzeugId, f.Datum, f.Art,
                f.Start, f.Ziel, f.Zweck, f.KundeId, f.KundeId is { } kid && kunden.TryGetValue(kid, out var name) ? name : null,
                f.KmStart, f.KmEnde, f.Kilometer, f.Festgeschrieben, gebucht.Contains(f.Id), f.ArbeitseintragId != null))
            .ToList();
    }

    public async Task<Fahrt> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        return await ctx.Fahrten.AsNoTracking().SingleAsync(f => f.Id == id, ct);
    }

    /// <summary>Der letzte bekannte Stand des Zählers – Vorschlag für den Kilometerstand zu Fahrtbeginn.</summary>
    public async Task<decimal?> LetzterKilometerstandAsync(Guid fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // This takes the highest end reading over all of the vehicle's trips, not the reading of
        // the latest trip by date. For example, end readings 12 340 and 12 410 give 12 410. The
        // result is null when no trip has an end reading.
        var stände = await ctx.Fahrten.AsNoTracking().Where(f => f.FahrzeugId == fahrzeugId && f.KmEnde != null).Select(f => f.KmEnde).ToListAsync(ct);
        return stände.Count == 0 ? null : stände.Max();
    }

    public async Task<Guid> AnlegenAsync(FahrtDaten daten, CancellationToken ct = default)
    {
        // The date is checked before any database access, so a future date fails without opening a
        // context.
        PruefeDatum(daten);
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Passing the data makes a company vehicle require both odometer readings.
        await PruefeFahrzeugAsync(ctx, daten.FahrzeugId, ct, daten);
        var fahrt = new Fahrt(daten);
        ctx.Fahrten.Add(fahrt);
        await ctx.SaveChangesAsync(ct);
        return fahrt.Id;
    }

    public async Task SpeichernAsync(Guid id, FahrtDaten daten, CancellationToken ct = default)
    {
        // Editing runs the same checks as creating, so an edit cannot remove the readings of a
        // company vehicle's trip.
        PruefeDatum(daten);
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await PruefeFahrzeugAsync(ctx, daten.FahrzeugId, ct, daten);
        var fahrt = await ctx.Fahrten.SingleAsync(x => x.Id == id, ct);
        fahrt.Setze(daten);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Nur nicht festgeschriebene Fahrten dürfen verschwinden – eine festgeschriebene ist Teil der
    /// Aufzeichnung und wird durch eine Korrekturfahrt mit Vermerk berichtigt.
    /// </summary>
    public async Task LoeschenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var fahrt = await ctx.Fahrten.SingleAsync(x => x.Id == id, ct);
        if (fahrt.Festgeschrieben)
        {
            throw new GeschaeftsregelException(
                "Festgeschriebene Fahrten können nicht gelöscht werden. Bitte eine Korrekturfahrt mit Vermerk anlegen.");
        }
        ctx.Fahrten.Remove(fahrt);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Locks every open trip dated on or before bis, with no lower bound, optionally for one
    /// vehicle only. All of them share the same timestamp, and the return value is how many were
    /// locked (0 if none were open).
    /// </summary>
    public async Task<int> AbschliessenAsync(DateOnly bis, Guid? fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var offen = await ctx.Fahrten.Where(f => !f.Festgeschrieben && f.Datum <= bis && (fahrzeugId == null || f.FahrzeugId == fahrzeugId)).ToListAsync(ct);
        foreach (var f in offen)
        {
            f.Festschreiben(uhr.JetztUtc);
        }
        await ctx.SaveChangesAsync(ct);
        return offen.Count;
    }

    /// <summary>Übernimmt Kilometer aus dem Arbeitsprotokoll – jeden Eintrag nur einmal.</summary>
    public async Task<int> AusArbeitAsync(DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // A missing vehicle throws inside PruefeFahrzeugAsync. No trip data is passed, so only the
        // vehicle's type decides here.
        if ((await PruefeFahrzeugAsync(ctx, fahrzeugId, ct)).Art == FahrzeugArt.Betriebsfahrzeug)
        {
            throw new GeschaeftsregelException("Für ein Betriebsfahrzeug bitte die Fahrten mit Kilometerstand erfassen – das Arbeitsprotokoll kennt nur die Kilometer.");
        }
        // Collects every work entry already linked to any trip, across all vehicles and dates. An
        // entry imported once is therefore skipped later, even for another vehicle, but only while
        // that trip still exists.
        var vorhanden = (await ctx.Fahrten.AsNoTracking().Where(f => f.ArbeitseintragId != null).Select(f => f.ArbeitseintragId!.Value).ToListAsync(ct)).ToHashSet();
        // The date filter runs in the database. The entries with no kilometres and those already
        // imported are dropped in memory.
        var arbeit = (await ctx.Arbeitseintraege.AsNoTracking().Where(a => a.Datum >= von && a.Datum <= bis).ToListAsync(ct))
            .Where(a => a.Kilometer > 0 && !vorhanden.Contains(a.Id)).OrderBy(a => a.Datum).ToList();
        var kundenIds = arbeit.Select(a => a.KundeId).Distinct().ToList();
        var kunden = await ctx.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id)).ToDictionaryAsync(k => k.Id, ct);
        // SingleAsync expects exactly one company profile row.
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Start und Ziel der Aufzeichnung: Betrieb bis zur Adresse des Kunden.
        string start = string.IsNullOrWhiteSpace(profil.Ort) ? "Betrieb" : $"Betrieb, {profil.Ort}";
        foreach (var a in arbeit)
        {
            var kunde = kunden.GetValueOrDefault(a.KundeId);
            // Joins customer name, street and "Plz Ort", dropping blank parts. For example, an
            // empty postcode with Ort "Musterstadt" trims to "Musterstadt". A missing customer
            // gives just "Kunde".
            string ziel = kunde is null ? "Kunde" : string.Join(", ", new[] { kunde.Anzeigename, kunde.Strasse, $"{kunde.Plz} {kunde.Ort}".Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Kilometerstände kennt das Protokoll nicht; sie bleiben leer.
            ctx.Fahrten.Add(new Fahrt(new FahrtDaten(fahrzeugId, a.Datum, FahrtArt.Geschaeftlich,
                start, ziel, a.Taetigkeit, a.KundeId, null, null, a.Kilometer, "Aus dem Arbeitsprotokoll übernommen"),
                a.Id));
        }
        // All new trips are saved in one call. The count returned is the number of trips created.
        await ctx.SaveChangesAsync(ct);
        return arbeit.Count;
    }

    /// <summary>Vorschau der Pauschalenbuchung: Kilometer, Betrag, Satz und Anzahl der Fahrten.</summary>
    public async Task<(decimal Kilometer, decimal Betrag, decimal Satz, int Anzahl)> OffenePauschaleAsync(DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Uses the same selection as the booking, so the preview shows what PauschaleBuchenAsync
        // would book at this moment.
        var (fahrten, satz) = await UngebuchtAsync(ctx, von, bis, fahrzeugId, ct);
        var km = fahrten.Sum(f => f.Kilometer);
        return (km, Fahrtenbuchrechnung.Pauschale(km, satz), satz, fahrten.Count);
    }

    /// <summary>
    /// Bucht die Kilometerpauschale als "Eigenbeleg Fahrtenbuch" in den Ausgaben – die gebuchten Fahrten
    /// entfallen damit aus der Rechnung und dürfen aus ihr nicht noch einmal ausgewiesen werden; Bemessung
    /// und Zählerstand dokumentiert der PDF-Beleg (GoBD-Nachvollziehbarkeit).
    /// </summary>
    public async Task<(Guid BuchungId, decimal Kilometer, decimal Betrag)> PauschaleBuchenAsync(DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct = default)
    {
        // These values are declared outside the using block so the context is disposed before the
        // PDF is rendered and the booking starts.
        Fahrzeug fahrzeug;
        decimal satz;
        List<Guid> ids;
        decimal km;
        decimal betrag;
        FahrtenbuchDruck druck;
        await using (var ctx = await fabrik.CreateDbContextAsync(ct))
        {
            fahrzeug = await ctx.Fahrzeuge.AsNoTracking().SingleAsync(f => f.Id == fahrzeugId, ct);
            if (fahrzeug.Art != FahrzeugArt.Privatfahrzeug)
            {
                throw new GeschaeftsregelException("Die Kilometerpauschale gilt nur für Privatfahrzeuge. Kosten eines Betriebsfahrzeugs werden mit Beleg als Ausgabe erfasst.");
            }
            (var fahrten, satz) = await UngebuchtAsync(ctx, von, bis, fahrzeugId, ct);
            // An empty period is reported before an unset rate, so the message names the first
            // problem found.
            if (fahrten.Count == 0)
            {
                throw new GeschaeftsregelException("Im Zeitraum gibt es keine ungebuchten geschäftlichen Fahrten.");
            }
            if (satz <= 0)
            {
                throw new GeschaeftsregelException("Bitte in den Einstellungen eine Kilometerpauschale größer als 0 € hinterlegen.");
            }
            ids = fahrten.Select(f => f.Id).ToList();
            km = fahrten.Sum(f => f.Kilometer);
            betrag = Fahrtenbuchrechnung.Pauschale(km, satz);

            var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
            // eigenbeleg: true leaves the odometer hints off the receipt PDF.
            druck = await DruckAsync(ctx, AbsenderDaten.Aus(profil), fahrzeug, von, bis, fahrten, satz, eigenbeleg: true, ct);
        }

        var zeitraum = Zeitraum(von, bis);
        // The PDF is written to a temporary file so it can be handed to the booking as an
        // attachment path.
        string pdf = tresor.Temporaer($"Kilometerpauschale_{von:yyyy-MM-dd}_{bis:yyyy-MM-dd}.pdf", berichte.Fahrtenbuch(druck));
        // Ein Zeitraum, der in die Zukunft reicht, bucht nicht in die Zukunft.
        var buchungsdatum = bis > uhr.Heute ? uhr.Heute : bis;
        try
        {
            // The booking amount is the rounded allowance, paid privately under category
            // "fahrtkosten". The callback receives the booking's own context, the new booking and
            // a token.
            var buchungId = await buchungen.AnlegenAsync(BuchungsArt.Ausgabe,
                new BuchungDaten(buchungsdatum, "Eigenbeleg Fahrtenbuch", null,
                    $"Kilometerpauschale {zeitraum}: {Gewerbe.Core.Allgemein.Geld.FormatMenge(km)} km × {Gewerbe.Core.Allgemein.Geld.Format(satz)}",
                    "fahrtkosten", betrag, 0m, buchungsdatum, Zahlungsart.Sonstige, null, false, null,
                    $"{ids.Count} Fahrten, {fahrzeug.Anzeigename}",
                    $"Kilometerpauschale {zeitraum} ({fahrzeug.Anzeigename})",
                    null),
                [pdf], null, ct,
                async (kontext, buchung, abbruch) =>
                {
                    // Innerhalb der Buchung erneut prüfen: hat sich eine Fahrt oder der Satz inzwischen
                    // geändert, bricht die Buchung ab, statt Fahrten doppelt oder ungeprüft zu buchen.
                    var (erneut, satzErneut) = await UngebuchtAsync(kontext, von, bis, fahrzeugId, abbruch);
                    // Any difference in the rate, in the set of trip ids or in the kilometre sum
                    // counts as a change: a trip added, deleted or re-measured since the first
                    // read.
                    if (satzErneut != satz || !erneut.Select(f => f.Id).ToHashSet().SetEquals(ids) || erneut.Sum(f => f.Kilometer) != km)
                    {
                        throw new GeschaeftsregelException(
                            "Die Fahrten im Zeitraum haben sich inzwischen geändert. Bitte die Pauschale erneut buchen.");
                    }
                    // Reloads the trips as tracked entities through the booking's context, so
                    // linking them to the booking belongs to that same unit of work.
                    foreach (var fahrt in await kontext.Fahrten.Where(f => ids.Contains(f.Id)).ToListAsync(abbruch))
                    {
                        fahrt.Gebucht(buchung.Id, uhr.JetztUtc);
                    }
                });
            // Returns the values computed before the booking, which the re-check has just
            // confirmed are still current.
            return (buchungId, km, betrag);
        }
        finally
        {
            // Den temporären Ordner der PDF-Kopie aufräumen.
            try { Directory.Delete(Path.GetDirectoryName(pdf)!, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Das Fahrtenbuch als PDF – für Prüfer und die eigene Dokumentation.</summary>
    public async Task<(byte[] Pdf, string Dateiname)> PdfAsync(DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct = default)
    {
        // A missing vehicle id makes SingleAsync throw.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var fahrzeug = await ctx.Fahrzeuge.AsNoTracking().SingleAsync(f => f.Id == fahrzeugId, ct);
        // Unlike the allowance, the printout includes all trip kinds in the period, whether booked
        // or not.
        var fahrten = await ctx.Fahrten.AsNoTracking()
            .Where(f => f.FahrzeugId == fahrzeugId && f.Datum >= von && f.Datum <= bis).ToListAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Only private vehicles carry a rate. With null, DruckAsync shows no allowance.
        var druck = await DruckAsync(ctx, AbsenderDaten.Aus(profil), fahrzeug, von, bis, fahrten,
            fahrzeug.Art == FahrzeugArt.Privatfahrzeug ? profil.FahrtPauschaleSatz : null, eigenbeleg: false, ct);
        // Bereinige cleans the vehicle name and dates so the result can serve as a file name.
        return (berichte.Fahrtenbuch(druck), Bereinige($"Fahrtenbuch_{fahrzeug.Anzeigename}_{von:yyyy-MM-dd}_{bis:yyyy-MM-dd}") + ".pdf");
    }

    /// <summary>Prüfhinweise zum Kilometerstand – sichtbar, nicht blockierend.</summary>
    public async Task<IReadOnlyList<string>> HinweiseAsync(DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var fahrten = await ctx.Fahrten.AsNoTracking().Where(f => f.FahrzeugId == fahrzeugId && f.Datum >= von && f.Datum <= bis).ToListAsync(ct);
        // Returns hints only and blocks nothing, so trips with odd readings stay as they are.
        return Fahrtenbuchrechnung.PruefeKilometerstand(fahrten);
    }

    private async Task<FahrtenbuchDruck> DruckAsync(GewerbeDbContext ctx, AbsenderDaten absender, Fahrzeug fahrzeug, DateOnly von, DateOnly bis, IReadOnlyList<Fahrt> fahrten, decimal? satz, bool eigenbeleg, CancellationToken ct)
    {
        var kundenIds = fahrten.Where(f => f.KundeId != null).Select(f => f.KundeId!.Value).Distinct().ToList();
        var kunden = await ctx.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id)).ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        // The printout runs in date order from oldest to newest, the reverse of ListeAsync.
        var zeilen = fahrten.OrderBy(f => f.Datum).ThenBy(f => f.KmStart).ThenBy(f => f.ErstelltAm).Select(f =>
        {
            // Trimming spaces and dashes drops a dangling separator. Start "Betrieb" with an empty
            // Ziel becomes "Betrieb – " and then "Betrieb". A private trip with no destination
            // prints "Privatfahrt".
            var ziel = f.Art == FahrtArt.Privat && string.IsNullOrWhiteSpace(f.Ziel) ? "Privatfahrt" : $"{f.Start} – {f.Ziel}".Trim(' ', '–');
            // Purpose and customer name are joined with " · ". Blank parts are dropped, so a trip
            // with neither gets an empty reason.
            var begruendung = string.Join(" · ", new[] { f.Zweck, f.KundeId is { } kid && kunden.TryGetValue(kid, out var kundenname) ? kundenname : null }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Ohne abgelesenen Kilometerstand bleibt die Spalte leer.
            string? kmStart = f.KmStart is { } ks ? Geld.FormatMenge(ks) : null;
            string? kmEnde = f.KmEnde is { } ke ? Geld.FormatMenge(ke) : null;
            return new FahrtDruckZeile(f.Datum, Fahrtenbuchrechnung.Text(f.Art), ziel, begruendung, kmStart, kmEnde, f.Kilometer);
        }).ToList();
        var summen = Fahrtenbuchrechnung.Summen(fahrten);
        // The allowance is computed from the business-kilometre sum only when a rate is given. The
        // odometer hints are skipped for the receipt.
        return new FahrtenbuchDruck(absender, fahrzeug.Anzeigename, Fahrtenbuchrechnung.Text(fahrzeug.Art), von, bis, zeilen,
            summen, satz, satz is { } s ? Fahrtenbuchrechnung.Pauschale(summen.Geschaeftlich, s) : null,
            eigenbeleg ? [] : Fahrtenbuchrechnung.PruefeKilometerstand(fahrten), eigenbeleg);
    }

    /// <summary>Ungebuchte geschäftliche Fahrten im Zeitraum plus der hinterlegte Satz dazu.</summary>
    private static async Task<(List<Fahrt> Fahrten, decimal Satz)> UngebuchtAsync(GewerbeDbContext ctx, DateOnly von, DateOnly bis, Guid fahrzeugId, CancellationToken ct)
    {
        // Only business trips of this vehicle within the inclusive date range are candidates.
        var kandidaten = await ctx.Fahrten.AsNoTracking()
            .Where(f => f.FahrzeugId == fahrzeugId && f.Art == FahrtArt.Geschaeftlich && f.Datum >= von && f.Datum <= bis)
            .ToListAsync(ct);
        // Als gebucht gilt eine Fahrt nur, solange ihre Buchung nicht storniert ist.
        var gebucht = await GueltigGebuchtAsync(ctx, kandidaten, ct);
        // The rate is read on every call, so the re-check inside the booking compares it against
        // the current setting.
        var satz = (await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct)).FahrtPauschaleSatz;
        return (kandidaten.Where(f => !gebucht.Contains(f.Id)).ToList(), satz);
    }

    /// <summary>Von den verlinkten Buchungen der Fahrten: welche wirklich noch stehen.</summary>
    private static async Task<HashSet<Guid>> GueltigGebuchtAsync(GewerbeDbContext ctx, IReadOnlyList<Fahrt> fahrten, CancellationToken ct)
    {
        // Several trips can share one booking, so the ids are deduplicated before the query.
        var buchungIds = fahrten.Where(f => f.BuchungId != null).Select(f => f.BuchungId!.Value).Distinct().ToList();
        // With no linked bookings there is nothing to look up, and the database query is skipped.
        if (buchungIds.Count == 0)
        {
            return [];
        }
        // Bookings that are cancelled, or no longer found at all, do not count as standing.
        var gueltig = (await ctx.Buchungen.AsNoTracking().Where(b => buchungIds.Contains(b.Id) && !b.Storniert)
            .Select(b => b.Id).ToListAsync(ct)).ToHashSet();
        // A trip whose booking was cancelled drops out of this set, so it counts as unbooked again
        // and can be booked anew.
        return fahrten.Where(f => f.BuchungId is { } b && gueltig.Contains(b)).Select(f => f.Id).ToHashSet();
    }

    private void PruefeDatum(FahrtDaten d)
    {
        // One day ahead is still accepted. For example, if today is the 10th, the 11th passes and
        // the 12th is rejected.
        if (d.Datum > uhr.Heute.AddDays(1))
        {
            throw new GeschaeftsregelException("Fahrten werden nach der Fahrt erfasst – das Datum liegt in der Zukunft.");
        }
    }

    /// <summary>
    /// Without trip data this only checks that the vehicle exists. With data, a company vehicle
    /// also needs both readings.
    /// </summary>
    private static async Task<Fahrzeug> PruefeFahrzeugAsync(GewerbeDbContext ctx, Guid fahrzeugId, CancellationToken ct, FahrtDaten? daten = null)
    {
        var fahrzeug = await ctx.Fahrzeuge.AsNoTracking().SingleOrDefaultAsync(x => x.Id == fahrzeugId, ct)
            ?? throw new GeschaeftsregelException("Bitte ein Fahrzeug wählen.");
        if (daten is not null && fahrzeug.Art == FahrzeugArt.Betriebsfahrzeug && (daten.KmStart is null || daten.KmEnde is null))
        {
            throw new GeschaeftsregelException("Für ein Betriebsfahrzeug bitte den Kilometerstand zu Beginn und am Ende der Fahrt angeben.");
        }
        return fahrzeug;
    }

    /// <summary>
    /// A full calendar month gives month name and year in the culture Geld.De, and 1 January to 31
    /// December gives just the year. Any other range gives both dates joined by a dash. The month
    /// test runs first, so 1 to 28 February of a non-leap year counts as a month.
    /// </summary>
    private static string Zeitraum(DateOnly von, DateOnly bis) =>
        von.Day == 1 && bis == von.AddMonths(1).AddDays(-1) ? von.ToString("MMMM yyyy", Geld.De)
        : von == new DateOnly(von.Year, 1, 1) && bis == new DateOnly(von.Year, 12, 31) ? $"{von.Year}"
        : $"{Geld.FormatDatum(von)} – {Geld.FormatDatum(bis)}";
}
