using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Gewerbe.Data;

/// <summary>Beträge als ganze Cent (INTEGER): 12,34 wird 1234.</summary>
public sealed class CentKonverter() : ValueConverter<decimal, long>(
    d => (long)Math.Round(d * 100m, MidpointRounding.AwayFromZero), l => l / 100m);

/// <summary>Mengen, Preise und Sätze mit vier Nachkommastellen (INTEGER): 1,5 wird 15000.</summary>
public sealed class Skala4Konverter() : ValueConverter<decimal, long>(
    d => (long)Math.Round(d * 10000m, MidpointRounding.AwayFromZero), l => l / 10000m);
