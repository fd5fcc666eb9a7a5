/*
 * Both the preview and the final creation go through VorbereitenAsync, which checks the request
 * and builds the record and its print data. The preview renders with the number "Vorschau" and
 * saves nothing. Creation draws a real number, renders and archives the PDF, and stores the
 * record, all in one database transaction. PdfAsync later finds the archived file through BezugTyp
 * and the record id.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Leistungsnachweise: aus ausgewählten Arbeitseinträgen
/// ein Arbeitsprotokoll für den Kunden erstellen.
/// </summary>
public sealed class LeistungsnachweisService
{
	public const string BezugTyp = "Leistungsnachweis";
	public const int MaxFotos = 12;
	/// <summary>
	/// 20 × 1024 × 1024 = 20,971,520 bytes per photo; the L suffix makes the product a long.
	/// </summary>
	public const long MaxFotoBytes = 20L * 1024 * 1024;

	private readonly IDbContextFactory<GewerbeDbContext> fabrik;
	private readonly ILeistungsnachweisPdf pdfErzeuger;
	private readonly ArchivService archiv;
	private readonly ProfilService profilService;
	private readonly IUhr uhr;

	public LeistungsnachweisService(IDbContextFactory<GewerbeDbContext> fabrik,
		ILeistungsnachweisPdf pdfErzeuger, ArchivService archiv, ProfilService profilService, IUhr uhr)
	{
		this.fabrik = fabrik;
		this.pdfErzeuger = pdfErzeuger;
		this.archiv = archiv;
		this.profilService = profilService;
		this.uhr = uhr;
	}

	public async Task<byte[]> VorschauAsync(NachweisAnfrage a, CancellationToken ct = default)
	{
		await using var ctx = await fabrik.CreateDbContextAsync(ct);
		var (_, druck) = await VorbereitenAsync(ctx, a, "Vorschau", ct);
		return pdfErzeuger.Erzeuge(druck);
	}

	public async Task<(Guid Id, byte[] Pdf, string Dateiname)> ErstellenAsync(NachweisAnfrage a, CancellationToken ct = default)
	{
		await using var ctx = await fabrik.CreateDbContextAsync(ct);
		await using var tx = await ctx.Database.BeginTransactionAsync(ct);
		string? geschrieben = null;
		try
		{
			// SingleAsync throws unless exactly one number range with this key exists; the number
			// is drawn first because the print data is built with it.
			var nummer = (await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == BezugTyp, ct))
				.Ziehe(uhr.Heute);
			var (nachweis, druck) = await VorbereitenAsync(ctx, a, nummer, ct);
			var pdf = pdfErzeuger.Erzeuge(druck);
			(_, geschrieben) = archiv.Speichere(ctx, pdf, nachweis.Datum.Year, "Leistungsnachweise",
				druck.Dateiname, "application/pdf", BezugTyp, nachweis.Id);
			ctx.Leistungsnachweise.Add(nachweis);
			await ctx.SaveChangesAsync(ct);
			// Without this commit, disposing tx rolls back the database changes made through ctx,
			// including the drawn number.
			await tx.CommitAsync(ct);
			return (nachweis.Id, pdf, druck.Dateiname);
		}
		catch
		{
			if (geschrieben is not null) archiv.Verwerfe(geschrieben);
			throw;
		}
	}

	public async Task<IReadOnlyList<NachweisListenEintrag>> ListeAsync(Guid? kundeId = null, CancellationToken ct = default)
	{
		await using var ctx = await fabrik.CreateDbContextAsync(ct);
		// A null kundeId lists documents of all customers; sorting runs in memory after loading,
		// newest date first, same-day documents by descending number.
		var daten = await ctx.Leistungsnachweise.AsNoTracking()
			.Where(n => kundeId == null || n.KundeId == kundeId).ToListAsync(ct);
		return daten.OrderByDescending(n => n.Datum).ThenByDescending(n => n.Nummer)
			.Select(n => new NachweisListenEintrag(n.Id, n.Nummer, n.KundeId, n.Datum,
				Leistungsnachweis.Zeitraum(n.Von, n.Bis), n.Stunden, n.IstUnterschrieben, n.Unterzeichner))
			.ToList();
	}

	/// <summary>Archivierte Fassung eines Nachweises (bleibt wie ausgestellt).</summary>
	public async Task<(byte[] Pdf, string Dateiname, string AbsoluterPfad)> PdfAsync(Guid id, CancellationToken ct = default)
	{
		await using var ctx = await fabrik.CreateDbContextAsync(ct);
		// When several archived PDFs point to the same document, the most recently archived one is
		// returned; the archived copy of a sent e-mail is left out.
		var archivdatei = await ctx.Archivdateien.AsNoTracking()
			.Where(d => d.BezugTyp == BezugTyp && d.BezugId == id && d.MimeType == "application/pdf")
			.OrderByDescending(d => d.ArchiviertAm)
			.FirstOrDefaultAsync(ct)
			?? throw new GeschaeftsregelException("Zum Leistungsnachweis wurde keine Archivdatei gefunden.");
		return (archiv.Lese(archivdatei), archivdatei.Dateiname, archiv.AbsoluterPfad(archivdatei));
	}

	/// <summary>Prüft die Anfrage und baut den Nachweis samt Druckdaten.</summary>
	private async Task<(Leistungsnachweis Nachweis, LeistungsnachweisDruck Druck)> VorbereitenAsync(
		GewerbeDbContext ctx, NachweisAnfrage a, string nummer, CancellationToken ct)
	{
		if (a.Fotos.Count > MaxFotos)
			throw new GeschaeftsregelException($"Bitte höchstens {MaxFotos} Fotos anhängen.");
		foreach (var foto in a.Fotos)
			Bilddatei.Pruefe(foto.Titel, foto.Bild, MaxFotoBytes);

		// Duplicate ids are removed; ids that match no entry are dropped silently, and only an
		// empty result is rejected.
		var ids = a.EintragIds.Distinct().ToList();
		var eintraege = await ctx.Arbeitseintraege.AsNoTracking()
			.Where(e => ids.Contains(e.Id)).ToListAsync(ct);
		if (eintraege.Count == 0)
			throw new GeschaeftsregelException("Bitte mindestens einen Arbeitseintrag auswählen.");
		if (eintraege.Select(e => e.KundeId).Distinct().Count() > 1)
			throw new GeschaeftsregelException("Ein Leistungsnachweis gilt immer für einen Kunden. Bitte nur Einträge eines Kunden auswählen.");
		if (eintraege.Any(e => e.LaeuftTimer))
			throw new GeschaeftsregelException("Bitte zuerst die laufende Stoppuhr anhalten.");

		// All entries share one customer at this point, so the first entry decides it;
		// Firmenprofile must hold exactly one row.
		var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == eintraege[0].KundeId, ct);
		var firma = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
		// A null or empty signature counts as unsigned, which leaves the signing time unset and
		// passes no signature to the print data.
		var unterschrieben = a.Unterschrift is { Length: > 0 };
		// Example: an entry on the 3rd with 2.5 h and one on the 7th with 4 h give von = 3rd, bis
		// = 7th and stunden = 6.5, with the positions in date order.
		var nachweis = new Leistungsnachweis(nummer, kunde.Id, uhr.Heute,
			von: eintraege.Min(e => e.Datum), bis: eintraege.Max(e => e.Datum),
			eintraege: eintraege.OrderBy(e => e.Datum).Select(e => e.Id).ToList(),
			stunden: eintraege.Sum(e => e.Stunden), kilometer: eintraege.Sum(e => e.Kilometer),
			bemerkung: a.Bemerkung, unterzeichner: a.Unterzeichner, ort: a.Ort,
			unterschriebenAmUtc: unterschrieben ? uhr.JetztUtc : null, anzahlFotos: a.Fotos.Count);
		var druck = LeistungsnachweisFabrik.Druck(nachweis, kunde, eintraege,
			AbsenderDaten.Aus(firma), profilService.LogoLaden(firma), firma.Akzentfarbe,
			unterschrieben ? a.Unterschrift : null, a.Fotos);
		return (nachweis, druck);
	}
}
