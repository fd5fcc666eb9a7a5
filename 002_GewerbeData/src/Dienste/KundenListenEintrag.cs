/*
 * Two read-only records: one customer row for the list, and the key figures shown on a customer's
 * card.
 */
using Gewerbe.Core.Kunden;

namespace Gewerbe.Data.Dienste;

/// <summary>Eine Zeile in der Kundenliste.</summary>
public sealed record KundenListenEintrag(
    Guid Id,
    string Kundennummer,
    string Name,
    string Ort,
    string Email,
    string Telefon,
    Kundentyp Typ,
    bool Archiviert)
{
    /// <summary>
    /// Lists that display their items through ToString show the customer name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Kennzahlen für die Karteikarte eines Kunden.</summary>
public sealed record KundenKennzahlen(
    decimal UmsatzGesamt,
    decimal UmsatzJahr,
    decimal Offen,
    int AnzahlRechnungen,
    double? DurchschnittZahlungstage);
