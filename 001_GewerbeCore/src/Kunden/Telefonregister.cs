/*
 * Categories for customers: history event kinds, customer type, and the decision and analysis
 * result for each row of a customer import. EreignisTyp values are implicit, so each member's
 * number is its position, from KundeAngelegt at 0 to PreisnachlassGewaehrt at 24.
 */
namespace Gewerbe.Core.Kunden;

/// <summary>
/// Art eines Ereignisses in der Kundenhistorie.
/// </summary>
/// <remarks>
/// <para>
/// <b>Wire-Hinweis (fest):</b> Ereignisse stehen unverändert in der Datei, Name und
/// Reihenfolge bleiben erhalten; jedes neue kommt unten dran.
/// </para>
/// </remarks>
public enum EreignisTyp
{
    KundeAngelegt,
    Notiz,
    Telefonat,
    EMail,
    Besuch,
    AngebotVersendet,
    AngebotAngenommen,
    AngebotAbgelehnt,
    RechnungGestellt,
    RechnungStorniert,
    ZahlungEingegangen,
    ZahlungEntfernt,
    AnliegenErstellt,
    AnliegenStatus,
    ArbeitErfasst,
    MahnungErstellt,
    BelegVersendet,
    TerminAngelegt,
    LeistungsnachweisErstellt,
    DatenauskunftErstellt,
    AuftragBestaetigt,
    AuftragAufgehoben,
    StammdatenErgaenzt,
    RechnungUebernommen,
    /// <summary>
    /// Inserting or reordering members above this line would shift every later number. Appending
    /// keeps all 25 existing values unchanged.
    /// </summary>
    PreisnachlassGewaehrt,
}

/// <summary>Ob ein Kunde Privatperson, Firma oder Behörde ist.</summary>
public enum Kundentyp
{
    /// <summary>Unternehmen (B2B).</summary>
    Gewerblich,

    /// <summary>Privatperson (B2C).</summary>
    Privat,

    /// <summary>Behörde/Körperschaft.</summary>
    Oeffentlich,
}

/// <summary>Entscheidung für eine Übernahmezeile.</summary>
public enum UebernahmeAktion
{
    /// <summary>Kunden neu anlegen.</summary>
    Anlegen,

    /// <summary>Kunden ergänzen.</summary>
    Ergaenzen,

    /// <summary>Zeile überspringen.</summary>
    Ueberspringen,
}

/// <summary>Ergebnis der Übernahme-Analyse für eine Zeile.</summary>
public enum UebernahmeStatus
{
    /// <summary>Kunde ohne erkennbare Dublette; kann angelegt werden.</summary>
    Neu,

    /// <summary>Kunde ist bereits vorhanden.</summary>
    Dublette,

    /// <summary>Kunde kommt in der Datei mehrfach vor.</summary>
    DoppeltInDatei,

    /// <summary>Zeile kann nicht übernommen werden.</summary>
    Fehlerhaft,
}
