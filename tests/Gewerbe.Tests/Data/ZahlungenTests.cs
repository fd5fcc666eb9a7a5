/*
 * Runs the payment, dunning, expense and data-export services against a prepared Betrieb whose
 * invoice RE-2026-0001 for 119.00 several tests build on. Time-dependent steps move the shared
 * test clock forward instead of changing dates in the data. SMTP sending goes through a nested
 * class that returns the message as bytes and never opens a connection. Failure cases check that
 * refused input throws GeschaeftsregelException and that a failed batch leaves neither records nor
 * files behind.
 */
using System.IO.Compression;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Versand;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;

namespace Gewerbe.Tests.Data;

public class ZahlungenTests
{
    [Fact]
    public async Task Kontoauszug_wird_eingelesen_und_der_Rechnung_zugeordnet()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        var csv = Path.Combine(b.Db.Pfade.Basis, "umsaetze.csv");
        // The purpose line names RE-2026-0001 and the amount 119,00 in German number format, which
        // is what the automatic matching has to pick up.
        File.WriteAllText(csv, "Buchungstag;Name;Verwendungszweck;Betrag\n05.03.2026;Kunde GmbH;Rechnung RE-2026-0001;119,00\n");

        var ergebnis = await b.Bank.ImportierenAsync(csv);

        // One new row, matched automatically, must bring the invoice's open amount down to 0.
        Assert.Equal((1, 1), (ergebnis.Neu, ergebnis.AutomatischZugeordnet));
        Assert.Equal(0m, (await b.Belege.LadenAsync(rechnung.Id)).Beleg.OffenerBetrag);
        // Importing the same file again adds no rows, so rows already read are recognised.
        Assert.Equal(0, (await b.Bank.ImportierenAsync(csv)).Neu);
    }

    [Fact]
    public async Task Mahnung_fordert_den_Rest_nach_Teilzahlung()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        // Pays 50 of the 119 three days after issue; the clock then moves 30 days so the invoice
        // is overdue.
        await b.Belege.ZahlungErfassenAsync(rechnung.Id, b.Uhr.Heute.AddDays(3), 50m, Zahlungsart.Ueberweisung, null);
        b.Uhr.Heute = b.Uhr.Heute.AddDays(30);

        await b.Mahnungen.ErstellenAsync(rechnung.Id, 0, mitZinsen: false, mitPauschale: false);

        var mahnung = Assert.Single(await b.Mahnungen.ListeAsync(rechnung.Id));
        // With interest and flat fee both off, the demand is 119 − 50 = 69, and the invoice stays
        // open.
        Assert.Equal(69m, mahnung.Gesamt);
        Assert.True(mahnung.RechnungNochOffen);
    }

    [Fact]
    public async Task Direkt_gesendete_Mahnung_haengt_beim_zweiten_Versand_wieder_ihre_PDF_an()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        b.Uhr.Heute = b.Uhr.Heute.AddDays(30);
        await b.Mahnungen.ErstellenAsync(rechnung.Id, 0, mitZinsen: false, mitPauschale: false);
        var mahnung = Assert.Single(await b.Mahnungen.ListeAsync(rechnung.Id));
        // With SMTP chosen and a host set, sending takes the SMTP path, which Postausgang answers
        // without any network call.
        await b.Profil.SpeichernAsync(p => { p.EmailVersandweg = EmailVersandweg.Smtp; p.SmtpServer = "localhost"; });
        var versand = new VersandService(b.Db, b.Archiv, b.Uhr, new Postausgang());

        var erste = await versand.MahnungAsync(mahnung.Id);
        // The clock moves a day before sending, so the equality checks below require the second
        // message and PdfAsync to carry the same PDF bytes rather than a newly dated one.
        b.Uhr.Heute = b.Uhr.Heute.AddDays(1);
        await versand.SmtpSendenAsync(mahnung.Id, erste);
        var pdf = Assert.Single(erste.Anhaenge).Inhalt;

        Assert.Equal(pdf, Assert.Single((await versand.MahnungAsync(mahnung.Id)).Anhaenge).Inhalt);
        Assert.Equal(pdf, (await b.Mahnungen.PdfAsync(mahnung.Id)).Dateiinhalt);
    }

    [Fact]
    public async Task Gescheiterter_Mahnstapel_laesst_keine_Mahnung_im_Archiv_zurueck()
    {
        using var b = new Betrieb();
        var faellig = await b.RechnungAsync();
        var bezahlt = await b.RechnungAsync();
        // The second invoice is paid in full, so the batch holds one overdue invoice and one that
        // cannot be dunned.
        await b.Belege.ZahlungErfassenAsync(bezahlt.Id, b.Uhr.Heute.AddDays(3), 119m, Zahlungsart.Ueberweisung, null);
        b.Uhr.Heute = b.Uhr.Heute.AddDays(30);
        // Counts all PDFs in the data folder before the batch, to compare afterwards.
        var vorher = Directory.GetFiles(b.Db.Pfade.Basis, "*.pdf", SearchOption.AllDirectories).Length;

        // The whole batch fails; the asserts below also require that the overdue invoice's letter
        // leaves no record and no PDF.
        await Assert.ThrowsAsync<GeschaeftsregelException>(() =>
            b.Mahnungen.StapelErstellenAsync([faellig.Id, bezahlt.Id], mitZinsen: false, mitPauschale: false));

        Assert.Empty(await b.Mahnungen.ListeAsync());
        Assert.Equal(vorher, Directory.GetFiles(b.Db.Pfade.Basis, "*.pdf", SearchOption.AllDirectories).Length);
    }

    /// <summary>Nimmt die Nachricht an, statt sie zu senden, und gibt sie als EML zurück.</summary>
    private sealed class Postausgang : ISmtpVersand
    {
        /// <summary>
        /// Builds a minimal EML with To and Subject headers, a blank line and the body; the access
        /// data and the cancellation token are ignored.
        /// </summary>
        public Task<byte[]> SendeAsync(SmtpZugang z, EmailEntwurf mail, CancellationToken ct = default) =>
            Task.FromResult(System.Text.Encoding.UTF8.GetBytes($"To: {mail.An}\r\nSubject: {mail.Betreff}\r\n\r\n{mail.Text}"));
    }

    [Fact]
    public async Task Ausgabe_wird_gebucht_und_bezahlt()
    {
        using var b = new Betrieb();
        var buchungen = new BuchungService(b.Db, b.Archiv, new ERechnungLeser(), new BerichtPdfErzeuger(), b.Uhr);
        // Records an expense of 59.50 at 19 %, due ten days from today; the listing below reports
        // the same 59.50 as gross.
        var id = await buchungen.AnlegenAsync(BuchungsArt.Ausgabe, new BuchungDaten(b.Uhr.Heute, "Farbenhandel", "F-77",
            "Wandfarbe", "waren", 59.50m, 19m, null, null, b.Uhr.Heute.AddDays(10), false, null, ""));
        // Marks it paid two days from today by card, which must come back as BezahltAm.
        await buchungen.AlsBezahltAsync(id, b.Uhr.Heute.AddDays(2), Zahlungsart.Karte);

        var eintrag = Assert.Single(await buchungen.ListeAsync(2026));
        Assert.Equal((59.50m, b.Uhr.Heute.AddDays(2)), (eintrag.Brutto, eintrag.BezahltAm));
    }

    [Fact]
    public async Task Datenauskunft_enthaelt_PDF_und_maschinenlesbare_Kopie()
    {
        using var b = new Betrieb();
        await b.RechnungAsync();
        var datenschutz = new DatenschutzService(b.Db, b.Archiv, new BerichtPdfErzeuger(), b.Db.Pfade, b.Uhr);

        // Returns the zip bytes together with the file name offered for download.
        var (zip, name) = await datenschutz.ErstelleAuskunft(b.KundeId, default);

        using var archiv = new ZipArchive(new MemoryStream(zip));
        Assert.Contains(archiv.Entries, e => e.FullName == "Auskunft.pdf");
        // daten.json must contain the invoice number, so the machine-readable copy includes the
        // customer's invoices.
        using var json = new StreamReader(archiv.GetEntry("daten.json")!.Open());
        Assert.Contains("RE-2026-0001", json.ReadToEnd());
        Assert.EndsWith(".zip", name);
    }

    [Fact]
    public async Task Gestellte_Rechnung_laesst_sich_nicht_loeschen_und_fremde_CSV_wird_abgelehnt()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        // The invoice is already issued and no longer a draft, so deleting it must be refused.
        await Assert.ThrowsAnyAsync<GeschaeftsregelException>(() => b.Belege.EntwurfLoeschenAsync(rechnung.Id));
        var csv = Path.Combine(b.Db.Pfade.Basis, "liste.csv");
        // A CSV without the expected bank columns is refused instead of being imported as a
        // statement.
        File.WriteAllText(csv, "Artikel;Preis\nFarbe;3,00\n");
        await Assert.ThrowsAsync<GeschaeftsregelException>(() => b.Bank.ImportierenAsync(csv));
    }
}
