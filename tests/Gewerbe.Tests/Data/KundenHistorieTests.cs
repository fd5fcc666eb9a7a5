/*
 * Checks the customer history and figures: a hand-made entry sits beside the automatic invoice
 * entry, automatic event types cannot be entered by hand, and archiving hides a customer from the
 * default list until it is undone.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Tests.Data;

public class KundenHistorieTests
{
    [Fact]
    public async Task Eintrag_steht_in_der_Historie_neben_Rechnung_und_Kennzahlen()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        // Paid in full three days after the invoice date, which gives the three-day average and
        // the zero open amount expected below.
        await b.Belege.ZahlungErfassenAsync(rechnung.Id, b.Uhr.Heute.AddDays(3), 119m, Zahlungsart.Ueberweisung, null);

        // The stored title loses its surrounding spaces.
        await b.Kunden.EintragHinzufuegenAsync(b.KundeId, EreignisTyp.Telefonat, "  Rückruf wegen Termin ", "vormittags");

        var historie = await b.Kunden.HistorieAsync(b.KundeId);
        var eintrag = Assert.Single(historie, e => e.ManuellErfasst);
        Assert.Equal((EreignisTyp.Telefonat, "Rückruf wegen Termin", "vormittags"), (eintrag.Typ, eintrag.Titel, eintrag.Details));
        Assert.Contains(historie, e => e.Typ == EreignisTyp.RechnungGestellt && e.BezugId == rechnung.Id);
        var kennzahlen = await b.Kunden.KennzahlenAsync(b.KundeId);
        // Turnover 119, nothing open, one invoice, three days on average.
        Assert.Equal((119m, 0m, 1, (double?)3), (kennzahlen.UmsatzGesamt, kennzahlen.Offen, kennzahlen.AnzahlRechnungen, kennzahlen.DurchschnittZahlungstage));
    }

    [Fact]
    public async Task Automatische_Eintraege_lassen_sich_nicht_von_Hand_erfassen()
    {
        using var b = new Betrieb();
        // ZahlungEingegangen is refused as a hand entry, and nothing is stored.
        await Assert.ThrowsAsync<GeschaeftsregelException>(() =>
            b.Kunden.EintragHinzufuegenAsync(b.KundeId, EreignisTyp.ZahlungEingegangen, "Bezahlt", null));
        Assert.DoesNotContain(await b.Kunden.HistorieAsync(b.KundeId), e => e.ManuellErfasst);
    }

    [Fact]
    public async Task Archivierter_Kunde_verschwindet_aus_der_Liste_und_kommt_zurueck()
    {
        using var b = new Betrieb();
        await b.Kunden.ArchivierenAsync(b.KundeId, true);
        Assert.Empty(await b.Kunden.ListeAsync());
        // With mitArchivierten set the customer is listed again, flagged as archived.
        Assert.True(Assert.Single(await b.Kunden.ListeAsync(mitArchivierten: true)).Archiviert);

        await b.Kunden.ArchivierenAsync(b.KundeId, false);
        Assert.Single(await b.Kunden.ListeAsync());
    }
}
