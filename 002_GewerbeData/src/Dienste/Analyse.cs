/*
 * Two sealed positional records, compared by value, hold one unpaid item and one month's revenue
 * total.
 */
using System;

namespace Gewerbe.Data.Dienste;

public sealed record OffenerPosten(Guid BelegId, string Nummer, string Kunde, DateOnly Belegdatum, DateOnly? FaelligAm, decimal Offen, int TageUeberfaellig);
/// <summary>
/// Nothing here limits Monat to 1 through 12.
/// </summary>
public sealed record MonatsUmsatz(int Jahr, int Monat, decimal Betrag);
