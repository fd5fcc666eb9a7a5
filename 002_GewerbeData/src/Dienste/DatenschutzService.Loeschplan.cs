/*
 * Builds a customer's erasure plan and the matching set of record IDs and paths to delete, without
 * changing anything. The plan is refused early if the customer has draft invoices or a running
 * timer. Otherwise each kind of data is either added to the deletion set with a protocol line, or
 * added to the locked list through a local helper that also tracks the latest retention end.
 * Whether the customer record is deleted outright or only partly cleared depends on whether
 * anything ended up locked.
 */
using Gewerbe.Core;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq.Expressions;
#pragma warning disable CA1307, CA1062, IDE0305, IDE0046, IDE0301, IDE0060, IDE0045, IDE0058, IDE0055
namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
  /// <summary>Der Löschplan eines Kunden: was gelöscht wird und was wegen Aufbewahrungsfristen bestehen bleibt.</summary>
  private async Task<(LoeschPlan Plan, Loeschmenge Menge)> PlaneAsync(GewerbeDbContext ctx, Guid kundeId, CancellationToken ct)
  {
    // The reference date for every retention check below, taken once so all checks agree.
    var heute = _uhr.Heute;
    // SingleAsync throws if no customer has this ID, so the caller must pass an existing one.
    var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == kundeId, ct);
    var menge = new Loeschmenge();
    var name = kunde.Anzeigename;
    // Offene Rechnungen verhindern das Löschen.
    var entwuerfe = await ctx.Belege.CountAsync(b => b.KundeId == kundeId && b.Typ == BelegTyp.Rechnung && b.Status == BelegStatus.Entwurf, ct);
    // A refusal carries empty protocol and locked lists, a null end date and an empty deletion
    // set.
    if (entwuerfe > 0)
    {
      return (new(name, false, entwuerfe == 1 ? "Es gibt noch eine offene Rechnung. Erst nach Zahlung oder Storno kann der Löschantrag umgesetzt werden." : $"Es gibt noch {entwuerfe} offene Rechnungen. Erst nach Zahlung oder Storno kann der Löschantrag umgesetzt werden.", Array.Empty<string>(), Array.Empty<string>(), null), menge);
    }
    // Any work entry with a start time still set counts as a running timer and blocks the plan.
    var laeuft = await ctx.Arbeitseintraege.AnyAsync(a => a.KundeId == kundeId && a.TimerStartUtc != null, ct);
    if (laeuft)
    {
      return (new(name, false, "Für diesen Kunden läuft gerade eine Stoppuhr.", Array.Empty<string>(), Array.Empty<string>(), null), menge);
    }
    var protokoll = new List<string>();
    var gesperrt = new List<string>();
    DateOnly? bis = null;

    // Records an item that must be kept and raises the overall end date to the latest one seen.
    // For example, 2030-12-31 followed by 2029-12-31 leaves the end date at 2030-12-31.
    void BisAktualisieren(string bezeichnung, DateOnly datum)
    {
      gesperrt.Add(bezeichnung);
      if (bis is null || datum > bis)
      {
        bis = datum;
      }
    }

    // Nicht festgeschriebene Belege (Entwürfe ohne Nummer) werden immer gelöscht.
    var entwurfBelegIds = await ctx.Belege.AsNoTracking().Where(b => b.KundeId == kundeId && !b.Festgeschrieben).Select(b => b.Id).ToListAsync(ct);
    // Unfinalised receipts go into the deletion set whatever their age.
    foreach (var id in entwurfBelegIds)
    {
      menge.Belege.Add(id);
    }
    if (entwurfBelegIds.Count > 0)
    {
      protokoll.Add(entwurfBelegIds.Count == 1 ? "1 Entwurf (Angebot/Rechnung ohne Nummer)" : $"{entwurfBelegIds.Count} Entwürfe (ohne Nummer)");
    }
    // Receipt IDs still under retention, used below to keep the work entries billed on them.
    var belegIdsInFrist = new HashSet<Guid>();
    var vorgaenge = await VorgaengeAsync(ctx, kundeId, true, ct);
    // Each case is decided as a whole: either all its receipts and reminders are deleted, or all
    // are kept and the case is listed as locked.
    foreach (var v in vorgaenge)
    {
      // Die Belege eines Vorgangs werden nur gemeinsam gelöscht, wenn seine Aufbewahrungsfrist abgelaufen ist.
      if (Aufbewahrung.Abgelaufen(v.Bis.Value, heute))
      {
        foreach (var id in v.Vorgang.BelegIds)
        {
          menge.Belege.Add(id);
        }
        foreach (var mahnung in v.Mahnungen)
        {
          menge.Mahnungen.Add(mahnung);
        }
        protokoll.Add($"{v.Bezeichnung} (Frist abgelaufen)");
      }
      else
      {
        foreach (var id in v.Vorgang.BelegIds)
        {
          belegIdsInFrist.Add(id);
        }
        BisAktualisieren(v.Bezeichnung, v.Bis.Value);
      }
    }
    // Arbeitseinträge, die zu einer noch aufbewahrungspflichtigen Rechnung gehören, bleiben bestehen.
    var arbeitseintraege = 0;
    var eintraege = (await ctx.Arbeitseintraege.AsNoTracking().Where(a => a.KundeId == kundeId).Select(a => new
    {
      a.Id,
      a.RechnungId
    }).ToListAsync(ct));
    // Example: an entry billed to a receipt in belegIdsInFrist is skipped, while an entry with no
    // invoice ID, or billed to an expired receipt, is deleted and counted.
    foreach (var arbeit in eintraege)
    {
      if (arbeit.RechnungId is { } rechnungId && belegIdsInFrist.Contains(rechnungId))
      {
        continue;
      }
      menge.Arbeitseintraege.Add(arbeit.Id);
      arbeitseintraege++;
    }
    if (arbeitseintraege > 0)
    {
      protokoll.Add($"{arbeitseintraege} Arbeitseinträge (nicht oder nicht mehr aufbewahrungspflichtig)");
    }
    // Leistungsnachweise ohne Fristende gelten als aufbewahrungspflichtig.
    {
      foreach (var n in await NachweiseAsync(ctx, kundeId, vorgaenge, ct))
      {
        // A record with no end date gets a fallback end derived from the current year. It is then
        // always kept, because the check below requires a stored end date.
        var frist = n.Ende ?? Aufbewahrung.Ende(heute.Year, Aufbewahrung.JahreBuchungsbeleg);
        if (n.Ende.HasValue && Aufbewahrung.Abgelaufen(frist, heute))
        {
          menge.Nachweise.Add(n.Id);
          protokoll.Add($"Leistungsnachweis {n.Nummer} (Frist abgelaufen)");
        }
        else
        {
          BisAktualisieren($"Leistungsnachweis {n.Nummer}", frist);
        }
      }
    }
    // Fahrten im Fahrtenbuch: abgelaufene werden gelöscht, die übrigen bleiben bis zum Fristende.
    var fahrten = await ctx.Fahrten.AsNoTracking().Where(f => f.KundeId == kundeId).Select(f => new
    {
      f.Id,
      f.Datum
    }).ToListAsync(ct);
    // Each trip's retention end is computed from the year of its date.
    var abgelaufen = fahrten.Where(f => Aufbewahrung.Abgelaufen(Aufbewahrung.Ende(f.Datum.Year, Aufbewahrung.JahreAufzeichnung), heute)).ToList();
    foreach (var fahrt in abgelaufen)
    {
      menge.Fahrten.Add(fahrt.Id);
    }
    // Except compares the anonymous objects by value, so the remaining list is exactly the trips
    // not yet expired.
    var inFrist = fahrten.Except(abgelaufen).ToList();
    if (inFrist.Count > 0)
    {
      // All kept trips appear as one locked entry, with the end taken from the latest trip year.
      BisAktualisieren($"{inFrist.Count} Fahrt(en) im Fahrtenbuch", Aufbewahrung.Ende(inFrist.Max(f => f.Datum.Year), Aufbewahrung.JahreAufzeichnung));
    }
    // Kundenanliegen werden mit ihrem Dokumentenordner gelöscht.
    var anliegen = await ctx.Anliegen.AsNoTracking().Where(a => a.KundeId == kundeId).Select(a => new
    {
      a.Id,
      a.Nummer
    }).ToListAsync(ct);
    foreach (var eintrag in anliegen)
    {
      menge.Anliegen.Add(eintrag.Id);
      // The folder is stored relative to the base directory, built from the documents directory,
      // an Anliegen subfolder and the cleaned request number.
      menge.Ordner.Add(Path.GetRelativePath(_pfade.Basis, Path.Combine(_pfade.Dokumente, "Anliegen", Gewerbe.Core.Belege.Druck.Dateinamen.Bereinige(eintrag.Nummer))));
    }
    if (anliegen.Count > 0)
    {
      protokoll.Add($"{anliegen.Count} Kundenanliegen mit ihren Dateien");
    }
    var termine = await ctx.Termine.AsNoTracking().Where(t => t.KundeId == kundeId).Select(t => t.Id).ToListAsync(ct);
    foreach (var id in termine)
    {
      menge.Termine.Add(id);
    }
    if (termine.Count > 0)
    {
      protokoll.Add($"{termine.Count} Termine");
    }
    var vertraege = await ctx.WiederkehrendeRechnungen.AsNoTracking().Where(v => v.KundeId == kundeId).Select(v => v.Id).ToListAsync(ct);
    foreach (var id in vertraege)
    {
      menge.Vertraege.Add(id);
    }
    if (vertraege.Count > 0)
    {
      protokoll.Add($"{vertraege.Count} wiederkehrende Rechnung(en) (Vertrag)");
    }
    // History is always cleared, whether or not anything is locked.
    menge.Historie.Add(kundeId);
    protokoll.Add("Kundenhistorie");
    // Gespeicherte E-Mail-Entwürfe an den Kunden.
    var dateien = EmailEntwuerfe(kunde.Email);
    foreach (var datei in dateien)
    {
      // Paths are stored relative to the same base directory as the request folders.
      menge.Dateien.Add(Path.GetRelativePath(_pfade.Basis, datei));
    }
    if (dateien.Count > 0)
    {
      protokoll.Add($"{dateien.Count} gespeicherte E-Mail-Entwürfe an den Kunden");
    }
    // Der Kundendatensatz selbst bleibt stehen, solange noch etwas aufbewahrt werden muss.
    if (gesperrt.Count == 0)
    {
      menge.Kunden.Add(kundeId);
      // Inserted at position 0 so the master-data line heads the protocol.
      protokoll.Insert(0, "Stammdaten des Kunden (Name, Anschrift, Kontaktdaten, Notizen)");
    }
    else
    {
      // With locked items remaining, the customer is only listed for partial clearing. According
      // to the message, contact details and notes are removed, while name and address stay.
      menge.NurProtokoll.Add(kundeId);
      protokoll.Insert(0, "Kontaktdaten und Notizen (E-Mail, Telefon, Website, Notiz) – Name und Anschrift bleiben für die gesperrten Rechnungen");
    }
    // The plan is marked as executable, with the protocol, locked items and the latest end date,
    // or null when nothing is locked.
    return (new(name, true, null, protokoll, gesperrt, bis), menge);
  }
}
