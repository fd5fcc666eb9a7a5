/*
 * Wires the services as the program does, over a fresh TestDatenbank and a TestUhr fixed to one
 * day. It also sets up a company profile with IstKleinunternehmer off and one customer whose id is
 * kept in KundeId. All services share the same database and clock. The document and reminder
 * services also share the archive and the profile saved here. Dispose releases only the test
 * database.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;

namespace Gewerbe.Tests.Data;

/// <summary>Die Dienste, wie das Programm sie verdrahtet, über einer Testdatenbank mit eingerichtetem Profil und einem Kunden.</summary>
public sealed class Betrieb : IDisposable
{
    public TestDatenbank Db { get; } = new();
    public TestUhr Uhr { get; } = new(new DateOnly(2026, 3, 2));
    public ArchivService Archiv { get; }
    public ProfilService Profil { get; }
    public KundenService Kunden { get; }
    public BelegService Belege { get; }
    public BankService Bank { get; }
    public MahnService Mahnungen { get; }
    public Guid KundeId { get; private set; }

    public Betrieb()
    {
        Archiv = new ArchivService(Db.Pfade, Uhr);
        Profil = new ProfilService(Db, Db.Pfade, Uhr);
        Kunden = new KundenService(Db, Uhr);
        Belege = new BelegService(Db, new BelegPdfErzeuger(), Archiv, Profil, Uhr, new ERechnungErzeuger(), new ERechnungLeser(), new BerichtPdfErzeuger());
        Bank = new BankService(Db, Archiv, Uhr);
        Mahnungen = new MahnService(Db, new BelegPdfErzeuger(), Archiv, Profil, Uhr);
        // A constructor cannot await, so the setup blocks; the profile is saved before any test
        // creates documents.
        Profil.SpeichernAsync(p =>
        {
            p.Firmenname = "Malerbetrieb Muster"; p.InhaberVorname = "Max"; p.InhaberNachname = "Muster";
            p.Strasse = "Hauptstraße 1"; p.Plz = "12345"; p.Ort = "Musterstadt"; p.Steuernummer = "12/345/67890";
            p.IstKleinunternehmer = false; p.Iban = "DE89370400440532013000"; p.Email = "info@muster.de"; p.ZugferdStandard = true;
        }).GetAwaiter().GetResult();
        // This customer's e-mail address is the one the proof-of-work mail in
        // LeistungsnachweisTests is addressed to.
        KundeId = Kunden.AnlegenAsync(k =>
        {
            k.Firmenname = "Kunde GmbH"; k.Strasse = "Weg 2"; k.Plz = "54321"; k.Ort = "Beispielstadt"; k.Email = "rechnung@kunde.de";
        }).GetAwaiter().GetResult();
    }

    /// <summary>Eine gestellte Rechnung über 100 € netto zu 19 %.</summary>
    public async Task<Beleg> RechnungAsync()
    {
        // 2 × 50 = 100 net plus 19 % gives 119 gross, due in 14 days.
        var id = await Belege.NeuerEntwurfAsync(BelegTyp.Rechnung, KundeId);
        await Belege.EntwurfSpeichernAsync(id, KundeId,
            new BelegKopf(Uhr.Heute, Uhr.Heute, Uhr.Heute, Uhr.Heute.AddDays(14), null, "Malerarbeiten", null, "", ""),
            [(null, new PositionDaten("Wand streichen", "", 2m, "Std", 50m, 0m, 19m, UstKategorie.S))]);
        return await Belege.FestschreibenAsync(id);
    }

    public void Dispose() => Db.Dispose();
}
