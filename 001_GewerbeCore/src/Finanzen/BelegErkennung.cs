/*
 * Holds the details recognised from a receipt as init-only values, where null means the detail was
 * not recognised. BezahltAm and ErkannteFelder are computed from these values on every read.
 */
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

/// <summary>Die aus einem Beleg erkannten Angaben; was nicht erkannt ist, bleibt `null`.</summary>
public sealed record BelegErkennung
{
    public string? Lieferant
    {
        get;
        init;
    }

    public string? Rechnungsnummer
    {
        get;
        init;
    }

    /// <summary>
    /// When the receipt is paid by direct debit and has no due date, BezahltAm uses this date
    /// instead.
    /// </summary>
    public DateOnly? Datum
    {
        get;
        init;
    }

    /// <summary>`null` statt 0,00, wo der Beleg keinen Betrag nennt; `ErkannteFelder` zählt ihn dann
    /// nicht mit.</summary>
    public decimal? Brutto
    {
        get;
        init;
    }

    public decimal? Netto
    {
        get;
        init;
    }

    public decimal? Steuer
    {
        get;
        init;
    }

    /// <summary>Der erkannte Umsatzsteuersatz.</summary>
    public decimal? UstSatz
    {
        get;
        init;
    }

    /// <summary>
    /// BezahltAm uses this date only for direct debit.
    /// </summary>
    public DateOnly? FaelligAm
    {
        get;
        init;
    }

    public string? Iban
    {
        get;
        init;
    }

    public string? Kategorie
    {
        get;
        init;
    }

    /// <summary>Der Belegtext weist Kleinunternehmerbesteuerung aus (§ 19 UStG).</summary>
    public bool Kleinunternehmer
    {
        get;
        init;
    }

    /// <summary>Wie der Beleg bezahlt ist, `null` wo der Beleg schweigt.</summary>
    public Zahlungsart? BezahltPer
    {
        // When this is null, BezahltAm is null even if dates are known.
        get;
        init;
    }

    /// <summary>Wann der Beleg bezahlt ist: bei Lastschrift das Fälligkeitsdatum, wo bekannt, sonst das
    /// Belegdatum; `null` wo nicht bekannt ist, wie der Beleg bezahlt ist.</summary>
    public DateOnly? BezahltAm => BezahltPer is null ? null
        : BezahltPer is Zahlungsart.Lastschrift ? FaelligAm ?? Datum : Datum;

    /// <summary>Ob der Belegtext den Lieferanten nennt.</summary>
    public bool LieferantBekannt
    {
        get;
        init;
    }

    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> KategorieAnhand
    {
        get;
        init;
    } = [];

    public bool KategorieGelernt
    {
        get;
        init;
    }

    /// <summary>Die Namen der erkannten Angaben.</summary>
    public IReadOnlyList<string> ErkannteFelder
    {
        get
        {
            // Builds a new list on each read, in a fixed order; for example, with only Lieferant
            // and Brutto set, the list is Lieferant, Brutto. UstSatz, BezahltPer,
            // LieferantBekannt, KategorieAnhand and KategorieGelernt are never listed, and
            // FaelligAm is listed as "Faellig".
            var felder = new List<string>();
            if (Lieferant is not null) felder.Add("Lieferant");
            if (Rechnungsnummer is not null) felder.Add("Rechnungsnummer");
            if (Datum is not null) felder.Add("Datum");
            if (Brutto is not null) felder.Add("Brutto");
            if (Netto is not null) felder.Add("Netto");
            if (Steuer is not null) felder.Add("Steuer");
            if (Iban is not null) felder.Add("Iban");
            if (FaelligAm is not null) felder.Add("Faellig");
            if (Kategorie is not null) felder.Add("Kategorie");
            // Added only when true, since a bool has no unrecognised state.
            if (Kleinunternehmer) felder.Add("Kleinunternehmer");
            return felder;
        }
    }
}
