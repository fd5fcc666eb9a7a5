/*
 * Declares enums for deadlines and appointments: repeat rhythm, deadline kind, monthly rule,
 * follow-up action, urgency, appointment kind and VAT pre-filing rhythm.
 */
namespace Gewerbe.Core.Termine;

// ---------- Frist ----------

public enum Frequenz { Taeglich, Woechentlich, Monatlich, Jaehrlich }
public enum FristArt { RechnungStellen, Forderung, Mahnung, EigeneZahlung, Angebot, Termin, Anliegen, Steuer, Eingang }

public enum MonatsRegel { AmTag, AmWochentag, AmLetztenWochentag }

public enum FristAktion
{
    /// <summary>
    /// Keine is value 0, the default of an unset field.
    /// </summary>
    Keine,
    RechnungAusArbeit,
    RechnungAusAngebot,
    RechnungAusVorlage,
    BelegOeffnen,
    Mahnen,
    AusgabeOeffnen,
    AnliegenOeffnen,
    TerminOeffnen,
    EingangOeffnen,
    VertragOeffnen
}

public enum Dringlichkeit { Ueberfaellig, Heute, DieseWoche, Spaeter }

// ---------- Termin ----------

public enum TerminArt { Termin, Erinnerung, RechnungStellen }

/// <summary>
/// Keine is value 0, so an unset field means no pre-filing.
/// </summary>
public enum UstVoranmeldung { Keine, Monatlich, Quartalsweise }
