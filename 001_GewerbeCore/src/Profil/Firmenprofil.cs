/*
 * Holds a trader's business profile as settable properties with defaults, and derives display
 * values and grouped setting records from them. Three check methods read the same properties.
 * FehlendePflichtangaben builds the list of missing mandatory details from rules that depend on
 * the legal form via RechtsformRegeln. EmpfohleneAngaben lists recommended details. Pruefe maps
 * field names to error messages using Eingabepruefung and inline range checks. Each result names
 * its field with nameof, so a caller can jump to it, and e-mail templates are read through
 * EmailVorlage, which falls back to Textvorlage defaults for blank fields, and written through
 * SetzeEmailVorlage.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Termine;
using Gewerbe.Core.Versand;

namespace Gewerbe.Core.Profil;

/// <summary>
/// Wer der Unternehmer ist und wie er seine Belege gestaltet.
/// </summary>
public sealed class Firmenprofil : Allgemein.Entitaet
{
    /// <summary>Die fehlenden Pflichtangaben als Text.</summary>
    public IReadOnlyList<string> FehlendeAngaben()
        => FehlendePflichtangaben().Select(a => a.Text).ToList();

    /// <summary>Die fehlenden Pflichtangaben – und an welches Feld ein Klick im GUI springt.</summary>
    public IReadOnlyList<Profilangabe> FehlendePflichtangaben()
    {
        // Null, empty and whitespace-only strings all count as missing in every check below.
        bool Leer(string? s) => string.IsNullOrWhiteSpace(s);
        var fehlt = new List<Profilangabe>();

        // One entry covers both name parts: it points to the first name if that is blank,
        // otherwise to the last name, so a filled first name with a blank last name jumps to
        // InhaberNachname.
        if (RechtsformRegeln.HatInhaber(Rechtsform) && (Leer(InhaberVorname) || Leer(InhaberNachname)))
            fehlt.Add(new(
                "Vor- und Nachname der Inhaberin bzw. des Inhabers",
                Leer(InhaberVorname) ? nameof(InhaberVorname) : nameof(InhaberNachname)));
        // Gesellschafter is a single free-text field, so only blankness is checked, not how many
        // partners are listed.
        if (RechtsformRegeln.HatGesellschafter(Rechtsform) && Leer(Gesellschafter))
            fehlt.Add(new("Namen aller Gesellschafter", nameof(Gesellschafter)));
        // A company name needed for both reasons still yields only one entry, because the two
        // conditions are joined with OR.
        if ((RechtsformRegeln.HatGesellschafter(Rechtsform)
             || RechtsformRegeln.BrauchtRegister(Rechtsform)) && Leer(Firmenname))
            fehlt.Add(new("Firmenname", nameof(Firmenname)));
        if (RechtsformRegeln.IstKapitalgesellschaft(Rechtsform) && Leer(Geschaeftsfuehrer))
            fehlt.Add(new("Namen aller Geschäftsführer", nameof(Geschaeftsfuehrer)));

        // Soweit die Rechtsform einen festen Zusatz verlangt, gehört er in den Firmennamen (§ 19 HGB).
        var zusatz = RechtsformRegeln.Firmenzusatz(Rechtsform);
        // The check runs only when Firmenzusatz returns a result whose Pflicht and Alternativen
        // are both non-null, and only on a non-blank name. Any alternative found anywhere in the
        // name, ignoring case, satisfies it, but the message quotes only the Pflicht form.
        if (zusatz is { Pflicht: { } pflicht, Alternativen: { } alternativen }
            && !Leer(Firmenname)
            && !alternativen.Any(z => Firmenname.Contains(z, StringComparison.OrdinalIgnoreCase)))
            fehlt.Add(new($"Rechtsformzusatz „{pflicht}“ im Firmennamen", nameof(Firmenname)));

        // Register-bound forms also need a seat plus court and number; court and number share one
        // entry that points to the court if it is blank, else to the number.
        if (RechtsformRegeln.BrauchtRegister(Rechtsform))
        {
            if (Leer(Sitz)) fehlt.Add(new("Sitz des Unternehmens", nameof(Sitz)));
            if (Leer(Registergericht) || Leer(Registernummer))
                fehlt.Add(new(
                    "Registergericht und Registernummer",
                    Leer(Registergericht) ? nameof(Registergericht) : nameof(Registernummer)));
        }
        // Added only while the list is still empty, so the generic name hint does not duplicate an
        // owner or company-name entry reported above. It sits before the address checks so that
        // address gaps cannot suppress it. The jump target is the owner's first name for forms
        // with an owner, otherwise Firmenname.
        if (Leer(Anzeigename) && fehlt.Count == 0)
            fehlt.Add(new(
                "Firmenname oder Name",
                RechtsformRegeln.HatInhaber(Rechtsform) ? nameof(InhaberVorname) : nameof(Firmenname)));
        if (Leer(Strasse)) fehlt.Add(new("Straße", nameof(Strasse)));
        // Postcode and town share one entry, pointing to the postcode if it is blank, else to the
        // town.
        if (Leer(Plz) || Leer(Ort)) fehlt.Add(new("PLZ und Ort", Leer(Plz) ? nameof(Plz) : nameof(Ort)));
        // Either tax number suffices; when both are blank the entry jumps to Steuernummer.
        if (Leer(Steuernummer) && Leer(UstIdNr))
            fehlt.Add(new("Steuernummer oder USt-IdNr.", nameof(Steuernummer)));
        // Entries appear in check order; an empty list means no mandatory detail is missing.
        return fehlt;
    }

    /// <summary>Erwünscht, nicht zwingend.</summary>
    public IReadOnlyList<Profilangabe> EmpfohleneAngaben()
    {
        var erwuenscht = new List<Profilangabe>();
        // IBAN is the only recommended detail checked here; a whitespace-only value counts as
        // missing.
        if (string.IsNullOrWhiteSpace(Iban))
            erwuenscht.Add(new(
                "IBAN – damit Ihre Rechnungen Bankverbindung und GiroCode zeigen "
                + "(bei XRechnung Pflicht)",
                nameof(Iban)));
        return erwuenscht;
    }

    /// <summary>Fehlermeldungen je Feld. Leer, wenn alles stimmt.</summary>
    public IReadOnlyDictionary<string, string> Pruefe()
    {
        // Keys are property names and values are messages; a second message for the same key
        // replaces the first.
        var f = new Dictionary<string, string>();
        // The validators signal a valid value by returning null, and F drops those.
        void F(string feld, string? fehler) { if (fehler is not null) f[feld] = fehler; }

        F(nameof(Email), Eingabepruefung.Email(Email));
        // Server, port and sender are checked only when sending by SMTP; with any other sending
        // method they are ignored.
        if (EmailVersandweg == EmailVersandweg.Smtp)
        {
            if (string.IsNullOrWhiteSpace(SmtpServer) || SmtpServer.Contains(' ') || SmtpServer.Contains("://"))
                f[nameof(SmtpServer)] = "Bitte den Namen des Postausgangsservers angeben, z. B. smtp.beispiel.de.";
            // Port 0 or 70000 fails; the default 587 passes.
            if (SmtpPort is < 1 or > 65535)
                f[nameof(SmtpPort)] = "Der Port liegt zwischen 1 und 65535 (meist 587 oder 465).";
            // SmtpAbsender falls back to Email, so this error appears only when both are blank. It
            // is filed under SmtpAbsenderAdresse because that is the field the user edits.
            if (string.IsNullOrWhiteSpace(SmtpAbsender))
                f[nameof(SmtpAbsenderAdresse)] = "Bitte eine Absenderadresse angeben (oder im Profil eine E-Mail-Adresse).";
            else
                F(nameof(SmtpAbsenderAdresse), Eingabepruefung.Email(SmtpAbsender));
        }
        F(nameof(Website), Eingabepruefung.Website(Website));
        F(nameof(Telefon), Eingabepruefung.Telefon(Telefon));
        F(nameof(Mobil), Eingabepruefung.Telefon(Mobil));
        F(nameof(Land), Eingabepruefung.Land(Land));
        // The postcode is checked against Land, so its accepted format depends on the country
        // code.
        F(nameof(Plz), Eingabepruefung.Plz(Plz, Land));
        F(nameof(Steuernummer), Eingabepruefung.Steuernummer(Steuernummer));
        F(nameof(UstIdNr), Eingabepruefung.UstIdNr(UstIdNr));
        F(nameof(Iban), Eingabepruefung.Iban(Iban));
        F(nameof(Bic), Eingabepruefung.Bic(Bic));
        F(nameof(Registernummer), Eingabepruefung.Registernummer(Registernummer));
        F(nameof(Akzentfarbe), Eingabepruefung.Farbe(Akzentfarbe));
        // Tage is used as a general integer range check with a lower and an upper bound, and is
        // also applied to minutes and reminder intervals below.
        F(nameof(StandardZahlungszielTage), Eingabepruefung.Tage(StandardZahlungszielTage, 0, 365));
        F(nameof(AngebotGueltigkeitTage), Eingabepruefung.Tage(AngebotGueltigkeitTage, 1, 365));
        // Bounds are inclusive: 0 and 100 pass, 100.5 fails.
        if (StandardUstSatz is < 0 or > 100)
            f[nameof(StandardUstSatz)] = "Der USt-Satz muss zwischen 0 und 100 % liegen.";
        if (StandardStundensatz < 0)
            f[nameof(StandardStundensatz)] = "Der Stundensatz darf nicht negativ sein.";
        // KilometerSatz (0 to 10) and FahrtPauschaleSatz (0 to 2) are separate rates with separate
        // limits.
        if (KilometerSatz is < 0 or > 10)
            f[nameof(KilometerSatz)] = "Der Kilometersatz muss zwischen 0 und 10 € liegen.";
        if (FahrtPauschaleSatz is < 0 or > 2)
            f[nameof(FahrtPauschaleSatz)] = "Die Kilometerpauschale muss zwischen 0 und 2 € je km liegen (üblich 0,30 €).";
        F(nameof(ZeittaktMinuten), Eingabepruefung.Tage(ZeittaktMinuten, 0, 60));
        F(nameof(MahnungNachTagen), Eingabepruefung.Tage(MahnungNachTagen, 0, 90));
        F(nameof(MahnungAbstandTage), Eingabepruefung.Tage(MahnungAbstandTage, 1, 90));
        F(nameof(MahnungFristTage), Eingabepruefung.Tage(MahnungFristTage, 1, 60));
        // Mahngebühren nur in Höhe tatsächlicher Kosten, höchstens 50 € je Stufe.
        if (MahngebuehrStufe1 is < 0 or > 50)
            f[nameof(MahngebuehrStufe1)] =
                "Mahngebühren müssen zwischen 0 und 50 € liegen (nur tatsächliche Kosten).";
        if (MahngebuehrStufe2 is < 0 or > 50)
            f[nameof(MahngebuehrStufe2)] =
                "Mahngebühren müssen zwischen 0 und 50 € liegen (nur tatsächliche Kosten).";
        // The number is optional; a blank value passes. Otherwise it must be 4 to 7 ASCII digits
        // after trimming: "12345" passes, while "123" and "12a45" fail.
        var brnr = DatevBeraternummer.Trim();
        if (brnr.Length > 0 && (brnr.Any(c => !char.IsAsciiDigit(c)) || brnr.Length is < 4 or > 7))
            f[nameof(DatevBeraternummer)] = "Die Beraternummer hat 4 bis 7 Ziffern.";
        // Up to 5 ASCII digits after trimming, so "000123" fails on length. Leading zeros count
        // because the value is a string.
        var mnr = DatevMandantennummer.Trim();
        if (mnr.Length > 0 && (mnr.Any(c => !char.IsAsciiDigit(c)) || mnr.Length > 5))
            f[nameof(DatevMandantennummer)] = "Die Mandantennummer hat 1 bis 5 Ziffern.";
        // An empty dictionary means every field passed.
        return f;
    }

    /// <summary>Komma-, Semikolon- oder zeilengetrennte Liste aufteilen.</summary>
    public static IReadOnlyList<string> Liste(string text)
        => text.Split([',', ';', '\n', '\r'],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    public string Firmenname { get; set; } = "";
    /// <summary>
    /// The legal form drives most of the mandatory-detail rules, the display name and the signer.
    /// </summary>
    public Rechtsform Rechtsform { get; set; }
    /// <summary>Gewerbe oder Freiberuf – steuert die Steuertermine.</summary>
    public Taetigkeitsart Taetigkeitsart { get; set; }
    public string Taetigkeit { get; set; } = "";
    public string InhaberVorname { get; set; } = "";
    public string InhaberNachname { get; set; } = "";
    /// <summary>Weitere Gesellschafter/Partner, Komma- oder zeilengetrennt.</summary>
    public string Gesellschafter { get; set; } = "";
    /// <summary>Geschäftsführer (GmbH/gGmbH), Komma- oder zeilengetrennt.</summary>
    public string Geschaeftsfuehrer { get; set; } = "";
    /// <summary>
    /// Seat, court and register number are mandatory only for forms where BrauchtRegister is true.
    /// </summary>
    public string Sitz { get; set; } = "";
    public string Registergericht { get; set; } = "";
    public string Registernummer { get; set; } = "";

    /// <summary>Wer oben im Namensblock auf dem Beleg steht – Firma, sonst der Name der Inhaberin.</summary>
    public string Anzeigename => string.IsNullOrWhiteSpace(Firmenname)
        ? RechtsformRegeln.HatInhaber(Rechtsform) ? InhaberName : ""
        : Firmenname.Trim();

    /// <summary>Die Unterschrift unter den Belegen und im Leistungsnachweis.</summary>
    public string Unterzeichner
    {
        // The signer is chosen in this order: the owner's name if the form has an owner and the
        // name is not empty; otherwise, for corporations, the first entry of Geschaeftsfuehrer
        // split by Liste; otherwise the display name. For "Name A; Name B" the signer is "Name A".
        get
        {
            _ = Rechtsform;
            return RechtsformRegeln.HatInhaber(Rechtsform) && InhaberName.Length > 0
                ? InhaberName
                : RechtsformRegeln.IstKapitalgesellschaft(Rechtsform)
                  && Liste(Geschaeftsfuehrer).FirstOrDefault() is { } chef
                    ? chef
                    : Anzeigename;
        }
    }

    /// <summary>Die Tätigkeitsart aus der Rechtsform ziehen, soweit diese sie festlegt.</summary>
    public void TaetigkeitsartAbgleichen()
    {
        // The activity type is overwritten only when the legal form fixes one; otherwise the
        // user's choice stays. Setting Rechtsform does not call this by itself.
        if (RechtsformRegeln.FesteTaetigkeitsart(Rechtsform) is { } art) Taetigkeitsart = art;
    }
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    /// <summary>
    /// The default country code "DE" feeds the postcode check in Pruefe.
    /// </summary>
    public string Land { get; set; } = "DE";
    public string Telefon { get; set; } = "";
    public string Mobil { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string Steuernummer { get; set; } = "";
    public string UstIdNr { get; set; } = "";
    public string Finanzamt { get; set; } = "";
    public bool IstKleinunternehmer { get; set; } = true;
    public decimal StandardUstSatz { get; set; } = 19m;
    public bool ZugferdStandard { get; set; } = true;
    public string Gewerbeamt { get; set; } = "";
    public string Kammer { get; set; } = "";
    public string Kontoinhaber { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Bankname { get; set; } = "";
    /// <summary>
    /// A hex colour checked by Eingabepruefung.Farbe.
    /// </summary>
    public string Akzentfarbe { get; set; } = "#2563EB";
    /// <summary>
    /// The default of 14 lies in the allowed range of 0 to 365; the offer validity below must be 1
    /// to 365.
    /// </summary>
    public int StandardZahlungszielTage { get; set; } = 14;
    public int AngebotGueltigkeitTage { get; set; } = 30;
    /// <summary>Seit wann die Kleinunternehmerregelung gilt.</summary>
    public DateOnly? KleinunternehmerSeit { get; set; }
    /// <summary>Wann die Tätigkeit begonnen hat.</summary>
    public DateOnly? Taetigkeitsbeginn { get; set; }

    public bool EstVorauszahlung { get; set; }
    public bool GewStVorauszahlung { get; set; }

    /// <summary>Die Steuererklärungen macht ein Steuerberater.</summary>
    public bool MitSteuerberatung { get; set; }
    /// <summary>
    /// The advance-return setting and the deadline extension flow into Steuertermine.
    /// </summary>
    public UstVoranmeldung Voranmeldung { get; set; }
    public bool Dauerfristverlaengerung { get; set; }

    /// <summary>Kontenrahmen für den DATEV-Export.</summary>
    public Kontenrahmen Kontenrahmen { get; set; }

    /// <summary>Verfahrensdokumentation, als JSON gespeichert.</summary>
    public string? VerfahrensdokuJson { get; set; }

    /// <summary>
    /// Built anew on each read from the current values, so it always reflects the latest settings.
    /// Argument order must match the record's constructor.
    /// </summary>
    public MahnEinstellungen Mahnregeln => new(
        MahnungNachTagen, MahnungAbstandTage, MahnungFristTage,
        MahngebuehrStufe1, MahngebuehrStufe2);

    /// <summary>
    /// Only Taetigkeitsart.Gewerbe yields true for the trade flag; every other activity type counts
    /// as non-trade.
    /// </summary>
    public SteuerEinstellungen Steuertermine => new(
        IstKleinunternehmer,
        Taetigkeitsart == Taetigkeitsart.Gewerbe,
        EstVorauszahlung, GewStVorauszahlung, Voranmeldung, Dauerfristverlaengerung,
        MitSteuerberatung);

    /// <summary>
    /// The numbers are trimmed here just as Pruefe trims them before checking.
    /// </summary>
    public DatevEinstellungen Datev => new(
        DatevBeraternummer.Trim(), DatevMandantennummer.Trim(), Kontenrahmen);
    /// <summary>
    /// Trim removes the joining space when one part is blank, so a first name alone gives just that
    /// name and two blanks give "".
    /// </summary>
    public string InhaberName => $"{InhaberVorname} {InhaberNachname}".Trim();

    public string? LogoPfad { get; set; }

    public decimal StandardStundensatz { get; set; }
    public decimal KilometerSatz { get; set; }
    public decimal MahngebuehrStufe1 { get; set; }
    /// <summary>
    /// The sending method decides whether Pruefe checks the SMTP fields.
    /// </summary>
    public EmailVersandweg EmailVersandweg { get; set; }
    public SmtpSicherheit SmtpSicherheit { get; set; }
    public string? SmtpPasswort { get; set; }
    /// <summary>
    /// Uses the trimmed explicit sender address if one is set, otherwise the trimmed profile
    /// e-mail.
    /// </summary>
    public string SmtpAbsender =>
        !string.IsNullOrWhiteSpace(SmtpAbsenderAdresse) ? SmtpAbsenderAdresse.Trim() : Email.Trim();

    /// <summary>Betreff und Text einer Art – leere Felder fallen auf den Standard zurück.</summary>
    public (string Betreff, string Text) EmailVorlage(EmailVorlageArt art)
    {
        // Any art not listed, including Rechnung, falls to the invoice fields. This mapping must
        // stay in step with the switch in SetzeEmailVorlage.
        var (betreff, text) = art switch
        {
            EmailVorlageArt.Angebot => (EmailBetreffAngebot, EmailTextAngebot),
            EmailVorlageArt.Auftrag => (EmailBetreffAuftrag, EmailTextAuftrag),
            EmailVorlageArt.Abschlag => (EmailBetreffAbschlag, EmailTextAbschlag),
            EmailVorlageArt.Mahnung => (EmailBetreffMahnung, EmailTextMahnung),
            EmailVorlageArt.Leistungsnachweis => (EmailBetreffNachweis, EmailTextNachweis),
            _ => (EmailBetreffRechnung, EmailTextRechnung),
        };
        // Subject and text fall back independently, so a custom subject can appear alongside the
        // standard text.
        var standard = Textvorlage.Standard(art);
        return (string.IsNullOrWhiteSpace(betreff) ? standard.Betreff : betreff,
                string.IsNullOrWhiteSpace(text) ? standard.Text : text);
    }

    /// <summary>Betreff und Text einer Art speichern.</summary>
    public void SetzeEmailVorlage(EmailVorlageArt art, string betreff, string text)
    {
        // Only the subject is trimmed; the text is stored as given so its line breaks stay.
        // Storing a blank subject or text makes EmailVorlage return the standard again.
        betreff = betreff.Trim();
        switch (art)
        {
            // Each case writes both fields of one art at once through tuple assignment.
            case EmailVorlageArt.Angebot: (EmailBetreffAngebot, EmailTextAngebot) = (betreff, text); break;
            case EmailVorlageArt.Auftrag: (EmailBetreffAuftrag, EmailTextAuftrag) = (betreff, text); break;
            case EmailVorlageArt.Abschlag: (EmailBetreffAbschlag, EmailTextAbschlag) = (betreff, text); break;
            case EmailVorlageArt.Mahnung: (EmailBetreffMahnung, EmailTextMahnung) = (betreff, text); break;
            case EmailVorlageArt.Leistungsnachweis: (EmailBetreffNachweis, EmailTextNachweis) = (betreff, text); break;
            default: (EmailBetreffRechnung, EmailTextRechnung) = (betreff, text); break;
        }
    }

    /// <summary>
    /// These invoice and offer defaults are literals, while the order-confirmation texts below
    /// start from the public constants.
    /// </summary>
    public string RechnungEinleitung { get; set; } = "vielen Dank für Ihren Auftrag. Für die erbrachten Leistungen berechne ich Ihnen:";
    public string RechnungSchluss { get; set; } = "Mit freundlichen Grüßen";
    public string AngebotEinleitung { get; set; } =
        "vielen Dank für Ihre Anfrage. Gerne biete ich Ihnen die folgenden Leistungen an:";
    public string AngebotSchluss { get; set; } =
        "Ich freue mich auf Ihren Auftrag. Bei Fragen stehe ich Ihnen gerne zur Verfügung.\n\nMit freundlichen Grüßen";
    /// <summary>
    /// The default is StandardAuftragEinleitung, so the property and the constant hold the same
    /// text until the user edits it.
    /// </summary>
    public string AuftragEinleitung { get; set; } = StandardAuftragEinleitung;
    public string AuftragSchluss { get; set; } = StandardAuftragSchluss;

    public string SmtpServer { get; set; } = "";
    /// <summary>
    /// 587 is the default port and passes the 1–65535 check.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string SmtpBenutzer { get; set; } = "";
    public string SmtpAbsenderName { get; set; } = "";
    public string SmtpAbsenderAdresse { get; set; } = "";
    public bool SmtpKopieAnMich { get; set; } = true;

    /// <summary>
    /// Pruefe allows 0 to 60 minutes; the default is 15.
    /// </summary>
    public int ZeittaktMinuten { get; set; } = 15;
    /// <summary>
    /// The default of 0.30 € per km lies within the allowed range of 0 to 2 €.
    /// </summary>
    public decimal FahrtPauschaleSatz { get; set; } = 0.30m;

    /// <summary>Tage nach Fälligkeit bis zur 1. Mahnung.</summary>
    public int MahnungNachTagen { get; set; } = 7;
    /// <summary>Tage zwischen zwei Mahnungen.</summary>
    public int MahnungAbstandTage { get; set; } = 14;
    /// <summary>Zahlungsfrist in der Mahnung.</summary>
    public int MahnungFristTage { get; set; } = 10;
    /// <summary>Mahngebühr der 2. Mahnung in Euro.</summary>
    public decimal MahngebuehrStufe2 { get; set; } = 2.50m;

    /// <summary>Standardtexte der Auftragsbestätigung.</summary>
    public const string StandardAuftragEinleitung =
        "vielen Dank für Ihren Auftrag. Hiermit bestätige ich Ihnen die folgenden Leistungen:";
    /// <summary>
    /// Paragraphs are separated by "\n\n", as in the other default texts.
    /// </summary>
    public const string StandardAuftragSchluss =
        "Die Abrechnung erfolgt nach Ausführung der Leistungen bzw. wie vereinbart. "
        + "Ich freue mich auf die Zusammenarbeit.\n\nMit freundlichen Grüßen";

    // Betreff und Text je Belegart.
    public string EmailBetreffRechnung { get; set; } = "Rechnung {Nummer}";
    /// <summary>
    /// Curly-brace tokens such as {Nummer} are stored literally; this class does not replace them.
    /// </summary>
    public string EmailTextRechnung { get; set; } =
        "{Anrede}\n\nim Anhang erhalten Sie die Rechnung {Nummer} über {Betrag}, zahlbar bis {Faellig}."
        + "\n\nVielen Dank für Ihren Auftrag!\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";
    public string EmailBetreffAngebot { get; set; } = "Angebot {Nummer}";
    public string EmailTextAngebot { get; set; } =
        "{Anrede}\n\nvielen Dank für Ihre Anfrage. Im Anhang erhalten Sie mein Angebot {Nummer} über {Betrag}."
        + "\n\nBei Fragen melden Sie sich gerne.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";
    public string EmailBetreffAuftrag { get; set; } = "Auftragsbestätigung {Nummer}";
    public string EmailTextAuftrag { get; set; } =
        "{Anrede}\n\nvielen Dank für Ihren Auftrag. Im Anhang erhalten Sie meine Auftragsbestätigung "
        + "{Nummer} über {Betrag}.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";
    /// <summary>
    /// Reminders use {Mahnstufe} and {Rechnung} where the other templates use {Nummer}.
    /// </summary>
    public string EmailBetreffMahnung { get; set; } = "{Mahnstufe} zur Rechnung {Rechnung}";
    public string EmailTextMahnung { get; set; } =
        "{Anrede}\n\nim Anhang erhalten Sie die {Mahnstufe} zur Rechnung {Rechnung}. Bitte überweisen Sie den "
        + "offenen Betrag von {Betrag} bis {Faellig}.\n\nSollte sich Ihre Zahlung mit dieser E-Mail überschnitten "
        + "haben, betrachten Sie sie bitte als gegenstandslos.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";
    /// <summary>
    /// {Belegart} fills the document-type word in both subject and text.
    /// </summary>
    public string EmailBetreffAbschlag { get; set; } = "{Belegart} {Nummer}";
    public string EmailTextAbschlag { get; set; } =
        "{Anrede}\n\nim Anhang erhalten Sie die {Belegart} {Nummer} zum Auftrag {Auftrag} über {Betrag}, zahlbar bis "
        + "{Faellig}.\n\nDie gestellten Abschläge werden mit der Schlussrechnung verrechnet.\n\nMit freundlichen Grüßen"
        + "\n{Name}\n{Firma}";
    /// <summary>
    /// The service-record text uses {Zeitraum} and has no amount token.
    /// </summary>
    public string EmailBetreffNachweis { get; set; } = "Leistungsnachweis {Nummer}";
    public string EmailTextNachweis { get; set; } =
        "{Anrede}\n\nim Anhang erhalten Sie den Leistungsnachweis {Nummer} für {Zeitraum}.\n\nMit freundlichen Grüßen\n"
        + "{Name}\n{Firma}";

    // DATEV-Export
    public string DatevBeraternummer { get; set; } = "";
    /// <summary>
    /// Stored as strings so that leading zeros survive; they are checked in Pruefe and trimmed in
    /// Datev.
    /// </summary>
    public string DatevMandantennummer { get; set; } = "";
}
