/*
 * Runs the document workflow through BelegService in the order the editor calls it. A draft comes
 * from NeuerEntwurfAsync and is filled by EntwurfSpeichernAsync. FestschreibenAsync locks it and
 * assigns its number. Locked offers and orders then yield follow-ups: order confirmations, advance
 * and final invoices, discounts and cancellations. Each test builds its own Betrieb, so the
 * database, clock and invoice counter start fresh and RE-2026-0001 is the first number in every
 * test. Kopf and Position build header and line data, and AngebotAsync supplies a locked offer.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Tests.Data;

/// <summary>Die Belegarbeit, wie der Beleg-Bearbeiter sie über den BelegService aufruft.</summary>
public class BelegEditorTests
{
    /// <summary>
    /// Both leading dates are the fixture's today, the fourth argument is the optional due date and
    /// the subject is Renovierung; the remaining fields stay null or empty.
    /// </summary>
    static BelegKopf Kopf(Betrieb b, DateOnly? faellig = null) =>
        new(b.Uhr.Heute, b.Uhr.Heute, null, faellig, null, "Renovierung", null, "", "");

    /// <summary>
    /// Unit Std, the sixth argument zero and tax category S; the line nets menge × preis, so 2 × 50
    /// gives 100.
    /// </summary>
    static PositionDaten Position(string text, decimal menge, decimal preis, decimal satz = 19m) =>
        new(text, "", menge, "Std", preis, 0m, satz, UstKategorie.S);

    /// <summary>Ein festgeschriebenes Angebot über 1.000 € netto zu 19 %.</summary>
    static async Task<Guid> AngebotAsync(Betrieb b)
    {
        var id = await b.Belege.NeuerEntwurfAsync(BelegTyp.Angebot, b.KundeId);
        // The offer nets 20 × 50 = 1,000, which is 1,190 gross at 19 %, the figure the advance
        // tests below work against.
        await b.Belege.EntwurfSpeichernAsync(id, b.KundeId, Kopf(b), [(null, Position("Fassade", 20m, 50m))]);
        await b.Belege.FestschreibenAsync(id);
        return id;
    }

    [Fact]
    public async Task Entwurf_mit_zwei_Positionen_wird_gespeichert_und_bearbeitet()
    {
        using var b = new Betrieb();
        var id = await b.Belege.NeuerEntwurfAsync(BelegTyp.Rechnung, b.KundeId);

        // Two lines: 2 × 50 = 100 at 19 % and 1 × 100 = 100 at 7 %, due in 14 days.
        await b.Belege.EntwurfSpeichernAsync(id, b.KundeId, Kopf(b, b.Uhr.Heute.AddDays(14)),
            [(null, Position("Wand streichen", 2m, 50m)), (null, Position("Fachbuch", 1m, 100m, 7m))]);
        var beleg = (await b.Belege.LadenAsync(id)).Beleg;
        // Tax is summed per rate, 19 + 7 = 26, giving 200 net and 226 gross.
        Assert.Equal((200m, 26m, 226m), (beleg.SummeNetto, beleg.SummeSteuer, beleg.SummeBrutto));

        var erste = beleg.Positionen.Single(p => p.Bezeichnung == "Wand streichen");
        // Passing a saved line's Id updates that line in place, and lines left out of the list are
        // dropped, so only one line remains, now 3 × 50 = 150.
        await b.Belege.EntwurfSpeichernAsync(id, b.KundeId, Kopf(b, b.Uhr.Heute.AddDays(14)),
            [(erste.Id, Position("Wand streichen", 3m, 50m))]);
        var neu = Assert.Single((await b.Belege.LadenAsync(id)).Beleg.Positionen);
        Assert.Equal((erste.Id, 150m), (neu.Id, neu.Gesamt));
        Assert.DoesNotContain(await b.Belege.PruefenAsync(id), h => h.Schwere == PruefSchwere.Fehler);
        // ZUGFeRD is expected because Betrieb saves the profile with ZugferdStandard set.
        Assert.Equal(ERechnungFormat.Zugferd, await b.Belege.GeplantesFormatAsync(id));
    }

    [Fact]
    public async Task Angebot_wird_Auftrag_mit_Abschlag_und_Schlussrechnung()
    {
        using var b = new Betrieb();
        var angebot = await AngebotAsync(b);

        var ab = await b.Belege.AuftragsbestaetigungAusAngebotAsync(angebot);
        await b.Belege.FestschreibenAsync(ab);
        // Called with no amount and 30 as the third argument; 30 % of the order's 1,190 gross is
        // 357, billed in one advance invoice.
        var abschlag = await b.Belege.AbschlagAsync(ab, null, 30m);
        await b.Belege.FestschreibenAsync(abschlag);
        Assert.Equal((1190m, 357m, 1), await b.Belege.AbschlagsstandAsync(ab));
        var schluss = await b.Belege.RechnungAusAuftragAsync(ab);
        // The final invoice deducts the locked advance: 1,190 − 357 = 833 gross.
        var rechnung = await b.Belege.FestschreibenAsync(schluss);

        Assert.Equal((Rechnungsart.Schluss, 833m), (rechnung.Rechnungsart, rechnung.SummeBrutto));
        // Locking the final invoice sets both the offer and the order to Abgerechnet.
        Assert.Equal(BelegStatus.Abgerechnet, (await b.Belege.LadenAsync(angebot)).Beleg.Status);
        var auftrag = await b.Belege.LadenAsync(ab);
        Assert.Equal(BelegStatus.Abgerechnet, auftrag.Beleg.Status);
        // Follow-up documents come back in creation order, advance before final invoice.
        Assert.Equal([abschlag, schluss], auftrag.Folgebelege.Select(f => f.Id));
        // An advance already deducted by a final invoice cannot be cancelled, and the message
        // names that final invoice's number.
        var fehler = await Assert.ThrowsAsync<GeschaeftsregelException>(() => b.Belege.StornierenAsync(abschlag));
        Assert.Contains(rechnung.Nummer!, fehler.Message);
    }

    [Fact]
    public async Task Angebot_wird_abgelehnt_angenommen_und_Auftrag_aufgehoben()
    {
        using var b = new Betrieb();
        var angebot = await AngebotAsync(b);
        // A rejected offer can still be marked accepted afterwards and then converted.
        await b.Belege.AlsAbgelehntAsync(angebot);
        await b.Belege.AlsAngenommenAsync(angebot);
        var ab = await b.Belege.AuftragsbestaetigungAusAngebotAsync(angebot);
        await b.Belege.FestschreibenAsync(ab);

        await b.Belege.AuftragAufhebenAsync(ab);
        // A cancelled order refuses invoicing; ThrowsAnyAsync also accepts subclasses of
        // GeschaeftsregelException.
        await Assert.ThrowsAnyAsync<GeschaeftsregelException>(() => b.Belege.RechnungAusAuftragAsync(ab));
        // Undoing the cancellation restores Bestaetigt on the order and Angenommen on the offer.
        await b.Belege.AufhebungZuruecknehmenAsync(ab);

        Assert.Equal(BelegStatus.Bestaetigt, (await b.Belege.LadenAsync(ab)).Beleg.Status);
        Assert.Equal(BelegStatus.Angenommen, (await b.Belege.LadenAsync(angebot)).Beleg.Status);
        // Once an order confirmation exists for the offer, invoicing straight from the offer is
        // refused.
        await Assert.ThrowsAsync<GeschaeftsregelException>(() => b.Belege.RechnungAusAngebotAsync(angebot));
    }

    [Fact]
    public async Task Zahlung_wird_erfasst_und_wieder_entfernt()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();

        // RechnungAsync invoices 100 net plus 19 tax; paying the full 119 marks it Bezahlt with
        // nothing open.
        await b.Belege.ZahlungErfassenAsync(rechnung.Id, b.Uhr.Heute, 119m, Zahlungsart.Bar, "bar auf die Hand");
        var bezahlt = (await b.Belege.LadenAsync(rechnung.Id)).Beleg;
        Assert.Equal((BelegStatus.Bezahlt, 0m), (bezahlt.Status, bezahlt.OffenerBetrag));

        // Removing the only payment returns the invoice to Offen with 119 open.
        await b.Belege.ZahlungEntfernenAsync(rechnung.Id, Assert.Single(bezahlt.Zahlungen).Id);
        var offen = (await b.Belege.LadenAsync(rechnung.Id)).Beleg;
        Assert.Equal((BelegStatus.Offen, 119m), (offen.Status, offen.OffenerBetrag));
        Assert.Empty(offen.Zahlungen);
    }

    [Fact]
    public async Task Preisnachlass_mindert_die_Forderung_und_das_Storno_rechnet_ihn_an()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();

        // A discount of 19 cuts the open amount from 119 to 100 and appears as a follow-up
        // document of −19 gross.
        var korrektur = await b.Belege.PreisnachlassAsync(rechnung.Id, 19m, "Farbabweichung");
        var geladen = await b.Belege.LadenAsync(rechnung.Id);
        Assert.Equal((19m, 100m), (geladen.Beleg.Nachlass, geladen.Beleg.OffenerBetrag));
        Assert.Equal(-19m, Assert.Single(geladen.Folgebelege, f => f.Id == korrektur).SummeBrutto);

        // The cancellation offsets only what is still claimed, −(119 − 19) = −100, because the
        // discount was already credited.
        var storno = await b.Belege.StornierenAsync(rechnung.Id);
        var storniert = await b.Belege.LadenAsync(rechnung.Id);
        Assert.Equal((BelegStatus.Storniert, storno), (storniert.Beleg.Status, storniert.StornoBeleg!.Id));
        Assert.Equal(-100m, storniert.StornoBeleg.SummeBrutto);
    }

    [Fact]
    public async Task Kopie_ist_ein_neuer_Entwurf_und_laesst_sich_loeschen()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();

        var kopie = (await b.Belege.LadenAsync(await b.Belege.KopierenAsync(rechnung.Id))).Beleg;
        // The copy is an unnumbered draft with the same 119 gross.
        Assert.Equal((BelegStatus.Entwurf, null, 119m), (kopie.Status, kopie.Nummer, kopie.SummeBrutto));
        // The locked original holds RE-2026-0001, so the copy would receive 0002.
        Assert.Equal("RE-2026-0002", await b.Belege.NaechsteNummerAsync(kopie.Id));

        await b.Belege.EntwurfLoeschenAsync(kopie.Id);
        // A deleted draft no longer loads; LadenAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Belege.LadenAsync(kopie.Id));
    }

    [Fact]
    public async Task Festschreiben_ohne_Positionen_wird_abgelehnt_und_verbraucht_keine_Nummer()
    {
        using var b = new Betrieb();
        var id = await b.Belege.NeuerEntwurfAsync(BelegTyp.Rechnung, b.KundeId);

        // An empty draft yields an error-level finding, and locking it fails.
        Assert.Contains(await b.Belege.PruefenAsync(id), h => h.Schwere == PruefSchwere.Fehler);
        await Assert.ThrowsAnyAsync<GeschaeftsregelException>(() => b.Belege.FestschreibenAsync(id));
        // The failed lock leaves the draft unnumbered and the counter untouched, so the next
        // invoice still gets RE-2026-0001.
        Assert.Null((await b.Belege.LadenAsync(id)).Beleg.Nummer);
        Assert.Equal("RE-2026-0001", (await b.RechnungAsync()).Nummer);
    }

    [Fact]
    public async Task Nach_uebernommenen_Rechnungen_wird_die_Nummernfolge_vor_dem_Festschreiben_festgelegt()
    {
        using var b = new Betrieb();
        var id = await b.Belege.NeuerEntwurfAsync(BelegTyp.Rechnung, b.KundeId);
        // The draft's own PDF becomes the file of an invoice imported from an earlier program,
        // numbered 2026-17, dated five days back, 119 gross with 19 tax.
        await b.Belege.EntwurfSpeichernAsync(id, b.KundeId, Kopf(b, b.Uhr.Heute), [(null, Position("Decke", 1m, 100m))]);
        var alt = Path.Combine(b.Db.Pfade.Basis, "alt.pdf");
        File.WriteAllBytes(alt, (await b.Belege.PdfAsync(id)).Inhalt);
        await new Gewerbe.Data.Dienste.UebernahmeService(b.Db, b.Archiv, new Gewerbe.Documents.ERechnungLeser(), b.Uhr)
            .RechnungUebernehmenAsync(alt, b.KundeId, new UebernahmeRechnung("2026-17", b.Uhr.Heute.AddDays(-5), null, null, null, "Alt", 119m, 19m), null);

        // With that imported invoice on file, locking is refused with NummernfolgeException until
        // the number sequence is settled.
        await Assert.ThrowsAsync<NummernfolgeException>(() => b.Belege.FestschreibenAsync(id));
        var vorschlag = await b.Belege.NummernfolgePruefenAsync(id);
        Assert.True(vorschlag!.AltesFormatMoeglich);
        // Choosing the old format continues the imported series, so 2026-17 is followed by
        // 2026-18.
        await b.Belege.NummernfolgeFestlegenAsync(id, vorschlag, altesFormat: true);

        Assert.Equal(vorschlag.NaechsteAltesFormat, await b.Belege.NaechsteNummerAsync(id));
        Assert.Equal("2026-18", (await b.Belege.FestschreibenAsync(id)).Nummer);
        // Once the sequence is settled, no further proposal is returned.
        Assert.Null(await b.Belege.NummernfolgePruefenAsync(id));
    }

    [Fact]
    public async Task Zahlung_auf_Entwurf_Nachlass_in_voller_Hoehe_und_zu_hoher_Abschlag_werden_abgelehnt()
    {
        using var b = new Betrieb();
        var entwurf = await b.Belege.NeuerEntwurfAsync(BelegTyp.Rechnung, b.KundeId);
        await Assert.ThrowsAsync<GeschaeftsregelException>(() =>
            b.Belege.ZahlungErfassenAsync(entwurf, b.Uhr.Heute, 10m, Zahlungsart.Bar, null));

        var rechnung = await b.RechnungAsync();
        // A discount of the full 119 gross is refused.
        await Assert.ThrowsAsync<GeschaeftsregelException>(() => b.Belege.PreisnachlassAsync(rechnung.Id, 119m, "alles"));

        var angebot = await AngebotAsync(b);
        // An advance of 1,190.01 exceeds the offer's 1,190 gross; the refusal leaves no follow-up
        // document behind.
        await Assert.ThrowsAsync<GeschaeftsregelException>(() => b.Belege.AbschlagAsync(angebot, 1190.01m, null));
        Assert.Empty((await b.Belege.LadenAsync(angebot)).Folgebelege);
    }
}
