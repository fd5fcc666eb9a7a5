/*
 * Screen jobs of the Ausgaben and Arbeit forms, run through the services as their view models
 * call them: a manual income with a category the form offers, and a work entry given by start,
 * end and pause that reaches the Leistungsnachweis. Uses the Betrieb helper.
 */
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;
using UglyToad.PdfPig;

namespace Gewerbe.Tests.Data;

public class FormularTests
{
    [Fact]
    public async Task Einnahme_mit_angebotener_Kategorie_wird_gespeichert()
    {
        using var b = new Betrieb();
        var buchungen = new BuchungService(b.Db, b.Archiv, new ERechnungLeser(), new BerichtPdfErzeuger(), b.Uhr);
        var kategorie = EuerKategorien.Fuer(BuchungsArt.Einnahme, (await b.Profil.LadenAsync()).IstKleinunternehmer).First();

        await buchungen.AnlegenAsync(BuchungsArt.Einnahme, new BuchungDaten(b.Uhr.Heute, "Barkunde", "", "Barverkauf",
            kategorie.Schluessel, 119m, 19m, b.Uhr.Heute, Zahlungsart.Bar, null, false, null, ""), [], null);

        var eintrag = Assert.Single(await buchungen.ListeAsync(2026));
        Assert.Equal((BuchungsArt.Einnahme, kategorie.Schluessel, 119m), (eintrag.Art, eintrag.Kategorie, eintrag.Brutto));
    }

    [Fact]
    public async Task Arbeit_mit_Beginn_Ende_und_Pause_steht_mit_ihren_Stunden_im_Leistungsnachweis()
    {
        using var b = new Betrieb();
        var arbeit = new ArbeitService(b.Db, b.Uhr);
        await arbeit.AnlegenAsync(new ArbeitDaten(b.KundeId, null, b.Uhr.Heute, new TimeOnly(8, 0), new TimeOnly(12, 30), 30, 0m,
            "Decke gestrichen", null, 50m, 0m, true));
        var nachweise = new LeistungsnachweisService(b.Db, new LeistungsnachweisPdfErzeuger(), b.Archiv, b.Profil, b.Uhr);

        var eintrag = Assert.Single(await arbeit.ListeAsync(b.Uhr.Heute, b.Uhr.Heute, b.KundeId));
        var (_, pdf, _) = await nachweise.ErstellenAsync(new NachweisAnfrage([eintrag.Id], null, null, null, null, []));

        Assert.Equal(4m, eintrag.Stunden);
        using var dokument = PdfDocument.Open(pdf);
        var text = string.Join(" ", dokument.GetPages().SelectMany(s => s.GetWords()).Select(w => w.Text));
        Assert.Contains("08:00–12:30", text);
        Assert.Contains("4 h", text);
    }
}
