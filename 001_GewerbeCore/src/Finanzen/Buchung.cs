/*
 * Models one income or expense entry whose fields change only through checked methods. Setze
 * validates a whole BuchungDaten against the chosen category and its BuchungsArt, then normalizes
 * and stores it, deriving the contained VAT from gross amount and rate. AlsDaten returns the
 * values in the same shape, so they can be edited and passed back to Setze. AlsBezahltMarkieren,
 * AlsERechnungMarkieren and InfotextSetzen each change one aspect. Stornieren locks the entry,
 * after which Setze and AlsBezahltMarkieren throw.
 */
namespace Gewerbe.Core.Finanzen;

using System.ComponentModel.DataAnnotations;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

/// <summary>
/// Eine Einnahme oder Ausgabe: wann mit wem wofür wie viel, dazu die Belegnummer und die
/// im Bruttobetrag enthaltene Umsatzsteuer.
/// </summary>
public sealed class Buchung : Entitaet
{
    /// <summary>
    /// Art is assigned before Setze because Setze compares the category's Art with it; Nummer is
    /// stored as given, without checks.
    /// </summary>
    public Buchung(string nummer, BuchungsArt art, BuchungDaten daten)
    {
        Nummer = nummer;
        Art = art;
        Setze(daten);
    }

    private Buchung() { }

    /// <summary>Laufende Nummer der Buchung.</summary>
    [MaxLength(20)]
    public string Nummer { get; private set; } = "";

    public BuchungsArt Art { get; private set; }

    /// <summary>Datum des Belegs.</summary>
    public DateOnly Belegdatum { get; private set; }

    /// <summary>Rechnungsnummer oder interner Belegname.</summary>
    [MaxLength(40)]
    public string? Belegnummer { get; private set; }

    /// <summary>Lieferant bzw. Zahlungsempfänger, bei Einnahmen der Zahlende.</summary>
    [MaxLength(200)]
    public string Partner { get; private set; } = "";

    [MaxLength(500)]
    public string Beschreibung { get; private set; } = "";

    /// <summary>Schlüssel einer Kategorie aus <see cref="EuerKategorien"/>.</summary>
    [MaxLength(40)]
    public string Kategorie { get; private set; } = "";

    /// <summary>Brutto – der tatsächlich ein- bzw. ausgehende Betrag.</summary>
    public decimal Brutto { get; private set; }

    /// <summary>Umsatzsteuer-Satz in Prozent (0 bis 100).</summary>
    public decimal UstSatz { get; private set; }

    /// <summary>Im Brutto enthaltene Umsatzsteuer.</summary>
    public decimal Steuer { get; private set; }

    /// <summary>Tag der Zahlung; <c>null</c> bedeutet offen.</summary>
    public DateOnly? BezahltAm { get; private set; }

    /// <summary>Bezahlt, sobald ein Zahlungstag eingetragen ist.</summary>
    public bool IstBezahlt => BezahltAm is not null;

    public Zahlungsart? Zahlungsart { get; private set; }

    /// <summary>Fälligkeitsdatum.</summary>
    public DateOnly? FaelligAm { get; private set; }

    /// <summary>Regelmäßig wiederkehrende Zahlung – Miete, Software, Internet.</summary>
    public bool Wiederkehrend { get; private set; }

    /// <summary>Jahr der wirtschaftlichen Zugehörigkeit – nur bei wiederkehrenden Zahlungen.</summary>
    public int? Zugehoerigkeitsjahr { get; private set; }

    /// <summary>Freies Textfeld (max. <see cref="MaxInfotext"/> Zeichen); Leerraum wird zusammengefasst.</summary>
    [MaxLength(MaxInfotext)]
    public string? Infotext { get; private set; }

    public const int MaxInfotext = 150;

    /// <summary>Für linear abgeschriebene Anlagegüter die Nutzungsdauer in Jahren.</summary>
    public int? Nutzungsdauer { get; private set; }

    public string? Notiz { get; private set; }

    /// <summary>Die Buchung ist als E-Rechnung markiert.</summary>
    public bool IstERechnung { get; private set; }

    /// <summary>Format der E-Rechnung.</summary>
    [MaxLength(12)]
    public string? ERechnungFormat { get; private set; }

    /// <summary>Storniert – die Buchung kann danach nicht mehr geändert werden.</summary>
    public bool Storniert { get; private set; }

    [MaxLength(200)]
    public string? StornoGrund { get; private set; }

    /// <summary>Netto – Brutto ohne Steuer.</summary>
    public decimal Netto => Brutto - Steuer;

    /// <summary>
    /// Looked up again from the stored key on every access.
    /// </summary>
    public EuerKategorie KategorieInfo => EuerKategorien.Finde(Kategorie);

    /// <summary>
    /// All checks run before any property is written, so a GeschaeftsregelException leaves the
    /// entry unchanged.
    /// </summary>
    public void Setze(BuchungDaten d)
    {
        if (Storniert)
            throw new GeschaeftsregelException("Eine stornierte Buchung kann nicht mehr geändert werden.");

        var kat = EuerKategorien.Finde(d.Kategorie);
        if (kat.Art != Art)
            throw new GeschaeftsregelException(
                $"Die Kategorie „{kat.Bezeichnung}“ passt nicht zu einer {(Art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme")}.");

        // The check uses the value after Geld.Runden, so amounts that round to zero are rejected;
        // negative amounts pass this check.
        if (Geld.Runden(d.Brutto) == 0m)
            throw new GeschaeftsregelException("Bitte einen Betrag angeben.");

        if (d.UstSatz is < 0m or > 100m)
            throw new GeschaeftsregelException("Der USt-Satz muss zwischen 0 und 100 % liegen.");

        if (string.IsNullOrWhiteSpace(d.Partner))
            throw new GeschaeftsregelException(Art == BuchungsArt.Ausgabe
                ? "Bitte den Lieferanten bzw. Zahlungsempfänger angeben."
                : "Bitte angeben, von wem die Einnahme stammt.");

        if (string.IsNullOrWhiteSpace(d.Beschreibung))
            throw new GeschaeftsregelException("Bitte beschreiben, wofür die Buchung ist.");

        // Only categories with linear depreciation need a useful life, and it must lie between 1
        // and 50 years; for other categories the value is discarded further down.
        if (kat.Abschreibung == Abschreibungsart.Linear &&
            d.Nutzungsdauer is not (>= 1 and <= 50))
            throw new GeschaeftsregelException(
                "Für Anlagegüter bitte die Nutzungsdauer in Jahren angeben (z. B. 13 Jahre für Büromöbel laut amtlicher AfA-Tabelle).");

        // An unpaid entry skips this check, and a payment date exactly one year before the voucher
        // date is still accepted.
        if (d.BezahltAm is { } gezahlt && gezahlt < d.Belegdatum.AddYears(-1))
            throw new GeschaeftsregelException("Das Zahlungsdatum liegt mehr als ein Jahr vor dem Belegdatum – bitte prüfen.");

        // Checked only when the entry is recurring and both the year and the payment date are set.
        // For a payment in year Y, the years Y-1, Y and Y+1 are allowed.
        if (d.Wiederkehrend && d.Zugehoerigkeitsjahr is { } jahr && d.BezahltAm is { } bezahlt &&
            Math.Abs(jahr - bezahlt.Year) > 1)
            throw new GeschaeftsregelException(
                "Das Jahr der wirtschaftlichen Zugehörigkeit muss das Jahr der Zahlung oder das angrenzende Jahr sein.");

        // The info text carries the last check, so it is set before any other property.
        InfotextSetzen(d.Infotext);
        Belegdatum = d.Belegdatum;
        Partner = d.Partner.Trim();
        Belegnummer = string.IsNullOrWhiteSpace(d.Belegnummer) ? null : d.Belegnummer.Trim();
        Beschreibung = d.Beschreibung.Trim();
        // Stores the key of the category that was found, not the input string.
        Kategorie = kat.Schluessel;
        Brutto = Geld.Runden(d.Brutto);
        UstSatz = d.UstSatz;
        // Extracts the VAT contained in the gross amount: gross 119 at 19 % gives 119 / 1.19 = 100
        // net and 19 tax, while at 0 % the tax is 0. Netto is derived from these two stored
        // values.
        Steuer = Geld.Runden(Brutto - Brutto / (1 + UstSatz / 100m));
        BezahltAm = d.BezahltAm;
        // A payment method is kept only together with a payment date, so an open entry carries
        // none.
        Zahlungsart = d.BezahltAm is null ? null : d.Zahlungsart;
        FaelligAm = d.FaelligAm;
        Wiederkehrend = d.Wiederkehrend;
        Zugehoerigkeitsjahr = d.Wiederkehrend ? d.Zugehoerigkeitsjahr : null;
        Nutzungsdauer = kat.Abschreibung == Abschreibungsart.Linear ? d.Nutzungsdauer : null;
        Notiz = string.IsNullOrWhiteSpace(d.Notiz) ? null : d.Notiz.Trim();
    }

    /// <summary>
    /// Holds only the editable values; Nummer, Art, the e-invoice flags and the cancellation state
    /// are not part of it.
    /// </summary>
    public BuchungDaten AlsDaten() => new(
        Belegdatum, Partner, Belegnummer, Beschreibung, Kategorie,
        Brutto, UstSatz, BezahltAm, Zahlungsart,
        FaelligAm, Wiederkehrend, Nutzungsdauer, Notiz, Infotext, Zugehoerigkeitsjahr);

    public void InfotextSetzen(string? text)
    {
        // Splitting on null with RemoveEmptyEntries breaks on any whitespace, so "  a \n b "
        // becomes "a b". The length limit applies to the collapsed text.
        var sauber = string.IsNullOrWhiteSpace(text)
            ? null
            : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (sauber is not null && sauber.Length > MaxInfotext)
            throw new GeschaeftsregelException($"Der Infotext darf höchstens {MaxInfotext} Zeichen lang sein.");
        Infotext = sauber;
    }

    /// <summary>
    /// Stores the format as given and sets the flag.
    /// </summary>
    public void AlsERechnungMarkieren(string format)
    {
        IstERechnung = true;
        ERechnungFormat = format;
    }

    /// <summary>
    /// Overwrites both values, so a second call replaces the first payment.
    /// </summary>
    public void AlsBezahltMarkieren(DateOnly datum, Zahlungsart art)
    {
        if (Storniert)
            throw new GeschaeftsregelException("Die Buchung ist storniert.");
        BezahltAm = datum;
        Zahlungsart = art;
    }

    public void Stornieren(string grund)
    {
        // An already cancelled entry fails here first, even when the reason is blank.
        if (Storniert)
            throw new GeschaeftsregelException("Die Buchung ist bereits storniert.");
        if (string.IsNullOrWhiteSpace(grund))
            throw new GeschaeftsregelException("Bitte einen Grund für das Storno angeben.");
        Storniert = true;
        StornoGrund = grund.Trim();
    }
}
