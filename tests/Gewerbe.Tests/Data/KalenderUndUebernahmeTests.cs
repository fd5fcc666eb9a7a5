/*
 * Checks that an appointment appears exactly once in both the calendar's period query and its ICS
 * export. It also checks that an invoice from an earlier program is imported with its number,
 * subject and gross amount, while a second import from the same file is refused.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;

namespace Gewerbe.Tests.Data;

public class KalenderUndUebernahmeTests
{
    [Fact]
    public async Task Termin_steht_einmal_im_Kalender_und_im_Export()
    {
        using var b = new Betrieb();
        var termine = new TerminService(b.Db, b.Uhr);
        var kalender = new KalenderService(b.Db, new FristenService(b.Db, b.Uhr), b.Uhr);
        var tag = b.Uhr.Heute.AddDays(3);
        await termine.AnlegenAsync(new TerminDaten(tag, new TimeOnly(9, 0), "Aufmaß", null, TerminArt.Termin, b.KundeId, null));

        Assert.Single(await kalender.ZeitraumAsync(tag, tag), e => e.Titel == "Aufmaß");
        var datei = await kalender.ExportAsync(new KalenderExportOptionen(b.Uhr.Heute, tag.AddDays(7)));
        var ics = System.Text.Encoding.UTF8.GetString(datei.Inhalt);
        // Splitting on the summary line yields one more part than there are occurrences, so two
        // parts mean exactly one entry.
        Assert.Equal(1, ics.Split("SUMMARY:Aufmaß").Length - 1);
        Assert.Equal(1, datei.Eintraege);
    }

    [Fact]
    public async Task Rechnung_aus_dem_bisherigen_Programm_wird_mit_Betreff_uebernommen()
    {
        using var b = new Betrieb();
        var uebernahme = new UebernahmeService(b.Db, b.Archiv, new ERechnungLeser(), b.Uhr);
        var pfad = Path.Combine(b.Db.Pfade.Basis, "alt.pdf");
        // The file holds only a PDF header and a line of text.
        File.WriteAllText(pfad, "%PDF-1.4 Rechnung R-17");

        var id = await uebernahme.RechnungUebernehmenAsync(pfad, b.KundeId,
            new UebernahmeRechnung("R-17", b.Uhr.Heute.AddDays(-10), b.Uhr.Heute.AddDays(-12), null, b.Uhr.Heute.AddDays(4), "Fliesenarbeiten", 238m, 19m, 38m), null);

        var beleg = (await b.Belege.LadenAsync(id)).Beleg;
        Assert.Equal(("R-17", "Fliesenarbeiten", 238m), (beleg.Nummer, beleg.Betreff, beleg.SummeBrutto));
        // A second import from the same file, even under number R-18, is refused.
        await Assert.ThrowsAsync<Gewerbe.Core.Allgemein.GeschaeftsregelException>(() => uebernahme.RechnungUebernehmenAsync(pfad, b.KundeId,
            new UebernahmeRechnung("R-18", b.Uhr.Heute, null, null, null, "Fliesenarbeiten", 238m, 19m), null));
    }
}
