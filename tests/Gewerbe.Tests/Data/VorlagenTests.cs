/*
 * Checks that a monthly invoice template produces a draft invoice for its customer and fills in
 * the month of its date. It also checks that running the template moves its next date on by one
 * month and counts the run.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.Tests.Data;

public class VorlagenTests
{
    [Fact]
    public async Task Monatliche_Vorlage_erzeugt_Entwurf_und_schaltet_einen_Monat_weiter()
    {
        using var b = new Betrieb();
        var vorlagen = new VorlagenService(b.Db, b.Uhr);
        // The template starts on 2026-03-01 with one line item of 1 Pauschal at 80.
        var id = await vorlagen.AnlegenAsync(new VorlageDaten(b.KundeId, "Wartungsvertrag", Intervall.Monatlich,
            new DateOnly(2026, 3, 1), null, "",
            [new VorlagePosition("Wartung {Monat}", null, 1m, "Pauschal", 80m)], true));

        var rechnungId = await vorlagen.RechnungErzeugenAsync(id);

        var rechnung = (await b.Belege.LadenAsync(rechnungId)).Beleg;
        Assert.Equal(BelegStatus.Entwurf, rechnung.Status);
        Assert.Equal(b.KundeId, rechnung.KundeId);
        // The subject gets the month appended, and {Monat} in the item text is replaced, both with
        // März 2026 taken from the template date.
        Assert.Equal("Wartungsvertrag März 2026", rechnung.Betreff);
        Assert.Equal("Wartung März 2026", Assert.Single(rechnung.Positionen).Bezeichnung);
        var eintrag = Assert.Single(await vorlagen.ListeAsync());
        // 1 March moves to 1 April, and the counter goes from 0 to 1.
        Assert.Equal(new DateOnly(2026, 4, 1), eintrag.NaechstesDatum);
        Assert.Equal(1, eintrag.AnzahlErzeugt);
    }
}
