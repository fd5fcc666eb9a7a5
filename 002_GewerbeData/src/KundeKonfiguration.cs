/*
 * Maps customers to Kunden; Kundennummer is unique and capped at 40 characters, and Land holds at
 * most two characters.
 */
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

internal sealed class KundeKonfiguration : IEntityTypeConfiguration<Kunde>
{
    public void Configure(EntityTypeBuilder<Kunde> b)
    {
        b.ToTable("Kunden");
        b.HasIndex(x => x.Kundennummer).IsUnique();
        b.Property(x => x.Kundennummer).HasMaxLength(40);
        b.Property(x => x.Land).HasMaxLength(2);
        // Indexed so that queries filtering on the archived flag need no full table scan.
        b.HasIndex(x => x.Archiviert);
    }
}
