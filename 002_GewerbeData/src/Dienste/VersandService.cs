/*
 * Builds customer e-mail drafts for documents, reminders and work records, sends them through the
 * company's own SMTP server and records each dispatch. Each public method opens its own
 * short-lived context from the factory and reads the single company profile row. Drafts are filled
 * by merging shared placeholders from the customer and profile with per-document ones into a
 * profile template, and they attach files read back from the archive. A direct send first resolves
 * and checks the SMTP access data, then sends, then stores the returned EML bytes in the archive,
 * and only then marks the dispatch. The same lookup order, document then reminder then work
 * record, decides both the archive link type and which entity gets the dispatch note.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Versand;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Der E-Mail-Versand: Entwürfe aus den Vorlagen bauen, über den eigenen
/// SMTP-Server versenden, die Kopie archivieren und den Versand vermerken.
/// </summary>
public sealed class VersandService
{
    /// <summary>
    /// MIME type under which sent messages are archived; the bytes come straight from the SMTP
    /// sender's return value.
    /// </summary>
    public const string MimeEml = "message/rfc822";

    /// <summary>
    /// Each method creates and disposes its own context, so no tracked state is shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly ArchivService _archiv;
    /// <summary>
    /// Optional clock, used only to pick the archive year; without it the local date of the send
    /// time is used.
    /// </summary>
    private readonly Gewerbe.Core.Allgemein.IUhr? _uhr;
    /// <summary>
    /// Optional SMTP sender; every sending method throws InvalidOperationException when it is
    /// absent, while the draft methods work without it.
    /// </summary>
    private readonly ISmtpVersand? _smtp;
    /// <summary>Das SMTP-Passwort wird nicht im Klartext in der Datenbank gelesen:
    /// der Tresor schlüsselt es an der Grenze.</summary>
    private readonly Gewerbe.Data.Infrastruktur.Tresor? _tresor;

    /// <summary>
    /// Only the factory and archive are required; the three trailing dependencies default to null
    /// so draft-only callers can omit them.
    /// </summary>
    public VersandService(IDbContextFactory<GewerbeDbContext> fabrik, ArchivService archiv,
        Gewerbe.Core.Allgemein.IUhr? uhr = null, ISmtpVersand? smtp = null,
        Gewerbe.Data.Infrastruktur.Tresor? tresor = null)
    {
        _fabrik = fabrik;
        _archiv = archiv;
        _uhr = uhr;
        _smtp = smtp;
        _tresor = tresor;
    }

    /// <summary>Der gewählte Absendeweg.</summary>
    public async Task<EmailVersandweg> VersandwegAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync assumes exactly one company profile row and throws if there is none or more
        // than one.
        return (await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct)).EmailVersandweg;
    }

    /// <summary>Schützt ein frisch eingegebenes SMTP-Passwort am Tresor.</summary>
    public string? PasswortSchuetzen(string? passwort)
        => Gewerbe.Data.Infrastruktur.Geheimnisschutz.Schuetze(passwort, _tresor);

    /// <summary>
    /// Die Zugangsdaten des eigenen SMTP-Servers. Ohne gewählten
    /// SMTP-Weg oder ohne gespeicherten Servernamen wird nichts erraten, und ein
    /// fehlerhafter SMTP-Eintrag im Profil bricht den Versand mit seiner Meldung ab.
    /// </summary>
    public async Task<SmtpZugang> SmtpZugangAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Read without tracking because the profile is only inspected here, never changed.
        var p = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Only validation messages whose key starts with "Smtp" count, and just the first of them
        // is kept; other profile errors do not block sending.
        var fehler = p.Pruefe().Where(f => f.Key.StartsWith("Smtp", StringComparison.Ordinal))
            .Select(f => f.Value).FirstOrDefault();
        // This check runs before the validation message is thrown, so an unconfigured SMTP route
        // reports the setup hint rather than a field error.
        if (p.EmailVersandweg != EmailVersandweg.Smtp
            || string.IsNullOrWhiteSpace(p.SmtpServer))
            throw new GeschaeftsregelException(
                "Bitte zuerst in den Einstellungen unter \u201EE-Mail-Versand\u201C den SMTP-Server einrichten.");
        if (fehler is not null) throw new GeschaeftsregelException(fehler);
        // Lässt sich ein gespeichertes Passwort hier nicht lösen (anderer PC, anderes
        // Konto), darf der Versand nicht stillschweigend ohne Passwort starten, weil
        // viele SMTP-Server genau dabei mit einem eher irreführenden 535 antworten.
        var passwort = Gewerbe.Data.Infrastruktur.Geheimnisschutz.Entschuetze(p.SmtpPasswort, _tresor);
        // A null stored password passes through as null, which means login without a password;
        // only a stored value that fails to decode is rejected.
        if (p.SmtpPasswort is not null && passwort is null)
            throw new GeschaeftsregelException(
                "Das gespeicherte SMTP-Passwort kann hier nicht gelesen werden (anderer PC, " +
                "anderes Windows-Konto oder geänderte Verschlüsselung). Bitte das Passwort " +
                "in den Einstellungen neu eingeben.");
        // The server name is trimmed, and a blank sender name falls back to the profile's display
        // name.
        return new SmtpZugang(p.SmtpServer.Trim(), p.SmtpPort, p.SmtpSicherheit, p.SmtpBenutzer,
            passwort,
            string.IsNullOrWhiteSpace(p.SmtpAbsenderName) ? p.Anzeigename : p.SmtpAbsenderName.Trim(),
            p.SmtpAbsender, p.SmtpKopieAnMich);
    }

    /// <summary>
    /// Die E-Mail direkt versenden und die Kopie archivieren –
    /// im EML-Format, Kategorie E-Mails; danach wird der Versand vermerkt.
    /// </summary>
    public async Task SmtpSendenAsync(Guid bezugId, EmailEntwurf mail, CancellationToken ct = default)
    {
        // Resolved before any database work, so a missing sender fails without touching the
        // archive.
        var versand = _smtp ?? throw new InvalidOperationException("Kein SMTP-Versand eingerichtet.");
        var zugang = await SmtpZugangAsync(ct);
        // The message goes out first; if sending throws, nothing is archived and no dispatch is
        // recorded.
        var eml = await versand.SendeAsync(zugang, mail, ct);
        try
        {
            await using var ctx = await _fabrik.CreateDbContextAsync(ct);
            // The link type follows the same order as VermerkenAsync; an id found in none of the
            // three sets is archived as a plain e-mail.
            var bezugTyp = await ctx.Belege.AnyAsync(b => b.Id == bezugId, ct) ? "Beleg"
                : await ctx.Mahnungen.AnyAsync(m => m.Id == bezugId, ct) ? "Mahnung"
                : await ctx.Leistungsnachweise.AnyAsync(n => n.Id == bezugId, ct) ? "Leistungsnachweis"
                : "E-Mail";
            var jetzt = DateTime.Now;
            // The timestamp prefix keeps repeated sends with the same subject apart, for example a
            // subject cleaned to X sent at 14:05:09 becomes a name like 20250101-140509_X.eml.
            var dateiname = $"{jetzt:yyyyMMdd-HHmmss}_{Dateinamen.Bereinige(mail.Betreff)}.eml";
            _archiv.Speichere(ctx, eml, (_uhr?.Heute ?? DateOnly.FromDateTime(jetzt)).Year,
                "E-Mails", dateiname, MimeEml, bezugTyp, bezugId);
            // Saving here persists the archive entry added to this context by Speichere.
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // The mail has already left at this point, so the error says so and the dispatch note
            // below is skipped.
            throw new GeschaeftsregelException(
                "Die E-Mail wurde gesendet, die Kopie konnte aber nicht archiviert werden: " + ex.Message);
        }
        // Runs in a separate context after the archive save, so a failure here leaves the archived
        // copy in place.
        await VermerkenAsync(bezugId, mail.An, "SMTP", ct);
    }

    /// <summary>Die E-Mail direkt versenden, ohne Archivkopie und ohne Versandvermerk.</summary>
    public async Task OhneArchivSendenAsync(EmailEntwurf mail, CancellationToken ct = default)
    {
        var versand = _smtp ?? throw new InvalidOperationException("Kein SMTP-Versand eingerichtet.");
        var zugang = await SmtpZugangAsync(ct);
        await versand.SendeAsync(zugang, mail, ct);
    }

    /// <summary>Eine kurze Testnachricht mit den aktuell gespeicherten Zugangsdaten senden.</summary>
    public async Task<string> TestmailAsync(CancellationToken ct = default)
    {
        var versand = _smtp ?? throw new InvalidOperationException("Kein SMTP-Versand eingerichtet.");
        // The test goes to the sender's own address, so the copy-to-self flag is switched off on
        // this copy of the record to avoid a second message.
        var zugang = await SmtpZugangAsync(ct) with { KopieAnMich = false };
        await versand.SendeAsync(zugang, new EmailEntwurf(zugang.AbsenderAdresse,
            "Testnachricht von Josta",
            "Diese E-Mail bestätigt, dass der Versand über Ihren SMTP-Server funktioniert.\n\nJosta",
            Array.Empty<EmailAnhang>()), ct);
        // Returned so the caller can tell which address to check for the test message.
        return zugang.AbsenderAdresse;
    }

    /// <summary>Der Entwurf des Leistungsnachweises mit seiner Archiv-PDF.</summary>
    public async Task<EmailEntwurf> NachweisAsync(Guid nachweisId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws if the work record or its customer does not exist.
        var nachweis = await ctx.Leistungsnachweise.AsNoTracking().SingleAsync(x => x.Id == nachweisId, ct);
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == nachweis.KundeId, ct);
        // Recipient validation runs before the attachment lookup, so a missing address is reported
        // first.
        EmailPruefung.PruefeEmpfaenger(kunde.Email, kunde.Anzeigename);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Takes the most recently archived PDF linked to this work record, so a regenerated PDF
        // replaces the older one as the attachment.
        var anhang = await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == "Leistungsnachweis" && a.BezugId == nachweisId
                            && a.MimeType == "application/pdf")
                .OrderByDescending(a => a.ArchiviertAm).FirstOrDefaultAsync(ct)
            ?? throw new GeschaeftsregelException("Zum Leistungsnachweis wurde keine Archivdatei gefunden.");
        var werte = Werte(profil, kunde);
        werte["Nummer"] = nachweis.Nummer;
        werte["Datum"] = Geld.FormatDatum(nachweis.Datum);
        // A single-day record yields "den" plus one date; a range yields "den Zeitraum" plus start
        // and end joined by a dash.
        werte["Zeitraum"] = nachweis.Von == nachweis.Bis
            ? "den " + Geld.FormatDatum(nachweis.Von)
            : "den Zeitraum " + Geld.FormatDatum(nachweis.Von) + " – " + Geld.FormatDatum(nachweis.Bis);
        werte["Belegart"] = "Leistungsnachweis";
        // The template pair is taken from the profile and both parts are filled with the same
        // placeholder values.
        var (vorlBetreff, vorlText) = profil.EmailVorlage(EmailVorlageArt.Leistungsnachweis);
        return new EmailEntwurf(kunde.Email.Trim(),
            Textvorlage.Ersetze(vorlBetreff, werte), Textvorlage.Ersetze(vorlText, werte),
            anhang.Dateiname, _archiv.Lese(anhang));
    }

    /// <summary>Der Entwurf eines Beleges: PDF (und, wo vorhanden, die E-Rechnung-XML
    /// vorneweg) als Anhang, eine Vorlage je Belegart – für
    /// die Rechnungskorrektur eine eigene, bei der "Auftrag" die Mutterrechnung nennt.</summary>
    public async Task<EmailEntwurf> BelegAsync(Guid belegId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == belegId, ct);
        // Only finalised documents may be sent; drafts are rejected before any lookup of customer
        // or attachments.
        if (!beleg.Festgeschrieben)
            throw new GeschaeftsregelException("Bitte den Beleg zuerst stellen bzw. fertigstellen – Entwürfe werden nicht versendet.");
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
        EmailPruefung.PruefeEmpfaenger(kunde.Email, kunde.Anzeigename);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // The PDF is mandatory, while the e-invoice XML checked below is optional.
        var pdf = await BelegService.ArchivdateiAsync(ctx, belegId, "application/pdf", ct)
            ?? throw new GeschaeftsregelException("Zum Beleg wurde keine Archivdatei gefunden.");
        var anhaenge = new List<EmailAnhang> { new(pdf.Dateiname, _archiv.Lese(pdf)) };
        var xml = await BelegService.ArchivdateiAsync(ctx, belegId, "application/xml", ct);
        // Inserted at position 0, so the XML comes before the PDF in the attachment list.
        if (xml is not null) anhaenge.Insert(0, new EmailAnhang(xml.Dateiname, _archiv.Lese(xml)));
        var werte = Werte(profil, kunde);
        werte["Nummer"] = beleg.Nummer ?? "";
        // For a credit correction the sign is flipped, so a stored total of -120.00 appears as
        // 120.00 in the "Preisnachlass von {Betrag}" sentence.
        werte["Betrag"] = Geld.Format(beleg.Typ == BelegTyp.Rechnungskorrektur ? -beleg.SummeBrutto : beleg.SummeBrutto);
        // Prefers the payment due date, falls back to the validity date used by offers, and is
        // empty when neither is set.
        werte["Faellig"] = beleg.FaelligAm is { } f ? Geld.FormatDatum(f)
            : beleg.GueltigBis is { } g ? Geld.FormatDatum(g) : "";
        werte["Datum"] = Geld.FormatDatum(beleg.Belegdatum);
        werte["Belegart"] = beleg.Bezeichnung;
        werte["Betreff"] = beleg.Betreff;
        // Names the source document's number, for a correction the invoice it corrects; it is
        // empty when there is no source or the source has no number.
        werte["Auftrag"] = beleg.QuellBelegId is { } quellBelegId
            ? await ctx.Belege.AsNoTracking().Where(b => b.Id == quellBelegId).Select(b => b.Nummer).SingleOrDefaultAsync(ct) ?? ""
            : "";
        string vorlBetreff, vorlText;
        // Credit corrections use this fixed text instead of a profile template, so editing
        // templates in the settings does not change them.
        if (beleg.Typ == BelegTyp.Rechnungskorrektur)
        {
            vorlBetreff = "Rechnungskorrektur {Nummer} zur Rechnung {Auftrag}";
            vorlText = "{Anrede}\n\nim Anhang erhalten Sie die Rechnungskorrektur {Nummer} zu meiner Rechnung {Auftrag}: " +
                       "Ich gewähre Ihnen einen Preisnachlass von {Betrag}. Bitte überweisen Sie nur noch den verbleibenden Betrag.\n\n" +
                       "Mit freundlichen Grüßen\n{Name}\n{Firma}";
        }
        else
        {
            // Only final invoices get their own template; every other invoice kind and any type
            // not listed falls back to the invoice template.
            var art = beleg.Typ switch
            {
                BelegTyp.Angebot => EmailVorlageArt.Angebot,
                BelegTyp.Auftragsbestaetigung => EmailVorlageArt.Auftrag,
                BelegTyp.Rechnung when beleg.Rechnungsart == Rechnungsart.Abschlag
                    => EmailVorlageArt.Abschlag,
                _ => EmailVorlageArt.Rechnung,
            };
            (vorlBetreff, vorlText) = profil.EmailVorlage(art);
        }
        return new EmailEntwurf(kunde.Email.Trim(),
            Textvorlage.Ersetze(vorlBetreff, werte), Textvorlage.Ersetze(vorlText, werte), anhaenge);
    }

    /// <summary>Der Entwurf einer erteilten Mahnung mit ihrer Archiv-PDF.</summary>
    public async Task<EmailEntwurf> MahnungAsync(Guid mahnungId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var mahnung = await ctx.Mahnungen.AsNoTracking().SingleAsync(x => x.Id == mahnungId, ct);
        // The reminder's invoice supplies the invoice number and the subject line used in the
        // template.
        var rechnung = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == mahnung.RechnungId, ct);
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == mahnung.KundeId, ct);
        EmailPruefung.PruefeEmpfaenger(kunde.Email, kunde.Anzeigename);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Like the work record lookup, only PDFs count: the newest archived PDF linked to the
        // reminder is attached.
        var pdf = await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == "Mahnung" && a.BezugId == mahnungId
                            && a.MimeType == "application/pdf")
                .OrderByDescending(a => a.ArchiviertAm).FirstOrDefaultAsync(ct)
            ?? throw new GeschaeftsregelException("Zur Mahnung wurde keine Archivdatei gefunden.");
        var werte = Werte(profil, kunde);
        werte["Nummer"] = mahnung.Nummer;
        werte["Rechnung"] = rechnung.Nummer ?? "";
        werte["Mahnstufe"] = mahnung.Bezeichnung;
        werte["Betrag"] = Geld.Format(mahnung.Gesamt);
        // The due date shown is the reminder's new deadline, not the invoice's original due date.
        werte["Faellig"] = Geld.FormatDatum(mahnung.NeueFrist);
        werte["Datum"] = Geld.FormatDatum(mahnung.Datum);
        werte["Belegart"] = mahnung.Bezeichnung; // Zahlungserinnerung, 1. Mahnung …
        werte["Betreff"] = rechnung.Betreff;
        var (vorlBetreff, vorlText) = profil.EmailVorlage(EmailVorlageArt.Mahnung);
        return new EmailEntwurf(kunde.Email.Trim(),
            Textvorlage.Ersetze(vorlBetreff, werte), Textvorlage.Ersetze(vorlText, werte),
            pdf.Dateiname, _archiv.Lese(pdf));
    }

    /// <summary>Der Versand wird vermerkt – am Beleg, an der Mahnung oder am Nachweis.</summary>
    public async Task VermerkenAsync(Guid id, string empfaenger, string weg, CancellationToken ct = default)
    {
        // Entities are loaded with tracking so the changes made by VermerkeVersand are written by
        // the save below.
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.SingleOrDefaultAsync(b => b.Id == id, ct);
        if (beleg is not null) beleg.VermerkeVersand(empfaenger, weg);
        else
        {
            // Each later set is queried only when the earlier one had no match, mirroring the
            // archive link type order.
            var mahnung = await ctx.Mahnungen.SingleOrDefaultAsync(m => m.Id == id, ct);
            if (mahnung is not null) mahnung.VermerkeVersand(empfaenger, weg);
            else
            {
                var nachweis = await ctx.Leistungsnachweise.SingleOrDefaultAsync(n => n.Id == id, ct);
                // An id found in none of the sets marks nothing; the save still runs and writes no
                // changes.
                nachweis?.VermerkeVersand(empfaenger, weg);
            }
        }
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Die Platzhalter, die alle Entwürfe gemeinsam belegen.</summary>
    private static Dictionary<string, string> Werte(Firmenprofil profil, Gewerbe.Core.Kunden.Kunde kunde) => new()
    {
        ["Anrede"] = kunde.Briefanrede,
        ["Firma"] = profil.Anzeigename,
        ["Name"] = profil.Unterzeichner,
        ["Kunde"] = kunde.Anzeigename,
    };
}
