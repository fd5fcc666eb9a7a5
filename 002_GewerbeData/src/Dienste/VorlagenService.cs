/*
 * Service for recurring invoices: lists, loads, creates and changes templates, and creates the
 * next period's draft invoice while advancing the template in one transaction. VertraegeViewModel
 * and TermineViewModel call it; DienstKonfiguration registers it.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Wiederkehrende Rechnungen: Vorlagen anlegen, ändern, auflisten und daraus den
/// Rechnungsentwurf der nächsten Periode erzeugen.
/// </summary>
public sealed class VorlagenService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr)
{
    /// <summary>Alle Vorlagen mit Kundenname, Summen und Status, die nächste zuerst.</summary>
    public async Task<IReadOnlyList<VorlageListenEintrag>> ListeAsync(CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var vorlagen = await ctx.WiederkehrendeRechnungen.AsNoTracking().ToListAsync(ct);
        var kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        var heute = uhr.Heute;

        return vorlagen
            .Select(v => new VorlageListenEintrag(v.Id, v.KundeId, kunden.GetValueOrDefault(v.KundeId, "?"),
                v.Bezeichnung, v.Intervall, v.NaechstesDatum, v.Ende, v.Aktiv, v.IstBeendet,
                v.SummeNetto, v.Jahreswert, v.AnzahlErzeugt, v.LetzteErzeugung, v.IstFaellig(heute)))
            .OrderBy(e => e.NaechstesDatum).ThenBy(e => e.Bezeichnung)
            .ToList();
    }

    /// <summary>Die Bedingungen einer Vorlage, zum Vorbefüllen des Dialogs.</summary>
    public async Task<VorlageDaten> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var vorlage = await ctx.WiederkehrendeRechnungen.AsNoTracking().SingleAsync(v => v.Id == id, ct);
        return vorlage.AlsDaten();
    }

    /// <summary>Legt eine Vorlage an.</summary>
    public async Task<Guid> AnlegenAsync(VorlageDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var vorlage = new WiederkehrendeRechnung(daten);
        ctx.WiederkehrendeRechnungen.Add(vorlage);
        await ctx.SaveChangesAsync(ct);
        return vorlage.Id;
    }

    /// <summary>Ändert die Bedingungen einer Vorlage; schon erzeugte Rechnungen bleiben.</summary>
    public async Task SpeichernAsync(Guid id, VorlageDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var vorlage = await ctx.WiederkehrendeRechnungen.SingleAsync(v => v.Id == id, ct);
        vorlage.Setze(daten);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Erzeugt den Rechnungsentwurf der nächsten Periode und schaltet die Vorlage weiter —
    /// beides in einer Transaktion, damit keine Periode doppelt oder gar nicht berechnet wird.
    /// </summary>
    public async Task<Guid> RechnungErzeugenAsync(Guid vorlageId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var transaktion = await ctx.Database.BeginTransactionAsync(ct);

        var vorlage = await ctx.WiederkehrendeRechnungen.SingleAsync(v => v.Id == vorlageId, ct);
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == vorlage.KundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);

        var (betreff, von, bis, positionen) = vorlage.NaechsteRechnung(profil.IstKleinunternehmer, profil.StandardUstSatz);
        var rechnung = Beleg.NeueRechnung(kunde, profil, uhr.Heute);
        rechnung.SetzeKopf(new BelegKopf(
            Belegdatum: uhr.Heute,
            LeistungVon: von,
            LeistungBis: bis,
            FaelligAm: rechnung.FaelligAm,
            GueltigBis: null,
            Betreff: betreff,
            KundenReferenz: null,
            Einleitung: rechnung.Einleitung,
            Schlusstext: rechnung.Schlusstext));
        rechnung.SetzePositionen(positionen.Select(p => (Id: (Guid?)null, Daten: p)).ToList());
        ctx.Belege.Add(rechnung);

        vorlage.Weiterschalten(uhr.Heute);

        await ctx.SaveChangesAsync(ct);
        await transaktion.CommitAsync(ct);
        return rechnung.Id;
    }
}
