/*
 * Maps base interest rates to Basiszinsen and stores Satz through Skala4Konverter.
 */
using Gewerbe.Core.Belege;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung des <see cref="Basiszins"/> in der Datenbank.</summary>
internal sealed class BasiszinsKonfiguration : IEntityTypeConfiguration<Basiszins>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Basiszins> b)
    {
        b.ToTable("Basiszinsen");
        // Allows at most one rate per GueltigAb date. Saving a second rate for the same date
        // fails.
        b.HasIndex(x => x.GueltigAb).IsUnique();
        b.Property(x => x.Satz).HasConversion<Skala4Konverter>();
    }
}
