/*
 * EF Core value converters that store decimals as INTEGER: CentKonverter as whole cents and
 * Skala4Konverter with four decimal places. GewerbeDbContext applies CentKonverter to every
 * decimal; the entity configurations switch quantities, prices and rates to Skala4Konverter.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Gewerbe.Data;

/// <summary>Beträge als ganze Cent (INTEGER): 12,34 wird 1234.</summary>
public sealed class CentKonverter() : ValueConverter<decimal, long>(
    d => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero), l => l / 100m);

/// <summary>Mengen, Preise und Sätze mit vier Nachkommastellen (INTEGER): 1,5 wird 15000.</summary>
public sealed class Skala4Konverter() : ValueConverter<decimal, long>(
    d => (long)Math.Round(d * 10000m, MidpointRounding.AwayFromZero), l => l / 10000m);
