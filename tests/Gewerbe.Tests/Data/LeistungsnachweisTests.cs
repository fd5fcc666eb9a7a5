/*
 * Follows the work-log path from unbilled hours to a mail draft. Two entries for one customer form
 * a single open group, which is turned into a proof-of-work PDF and handed to VersandService. The
 * resulting mail is addressed to the customer and carries that PDF.
 */
using Gewerbe.Core.Arbeit;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;

namespace Gewerbe.Tests.Data;

public class LeistungsnachweisTests
{
    [Fact]
    public async Task Leistungsnachweis_aus_offener_Arbeit_geht_als_E_Mail_Entwurf_an_den_Kunden()
    {
        using var b = new Betrieb();
        var arbeit = new ArbeitService(b.Db, b.Uhr);
        // Five days back with 2 hours; together with today's 1.5 hours the open work sums to 3.5.
        await arbeit.AnlegenAsync(new ArbeitDaten(b.KundeId, null, b.Uhr.Heute.AddDays(-5), null, null, 0, 2m,
            "Decke gestrichen", null, 50m, 0m, true));
        await arbeit.AnlegenAsync(new ArbeitDaten(b.KundeId, null, b.Uhr.Heute, null, null, 0, 1.5m,
            "Fenster lackiert", null, 50m, 0m, true));
        var nachweise = new LeistungsnachweisService(b.Db, new LeistungsnachweisPdfErzeuger(), b.Archiv, b.Profil, b.Uhr);
        var versand = new VersandService(b.Db, b.Archiv, b.Uhr);

        // Wie das Arbeitsprotokoll: Zeitraum ab der ältesten offenen Arbeit, Einträge wie im Nachweis-Dialog.
        var offen = Assert.Single(await arbeit.UnabgerechnetAsync());
        // Lists that customer's entries from the oldest open day up to today, as the proof-of-work
        // dialog does.
        var eintraege = await arbeit.ListeAsync(offen.Aeltester, b.Uhr.Heute, offen.KundeId);
        var (id, pdf, _) = await nachweise.ErstellenAsync(new NachweisAnfrage([.. eintraege.Select(e => e.Id)], null, null, null, null, []));
        var mail = await versand.NachweisAsync(id);

        Assert.Equal(3.5m, offen.Stunden);
        Assert.Equal("rechnung@kunde.de", mail.An);
        // The attachment equals the PDF bytes ErstellenAsync returned.
        Assert.Equal(pdf, Assert.Single(mail.Anhaenge).Inhalt);
    }
}
