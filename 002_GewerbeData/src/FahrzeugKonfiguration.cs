/*
 * Maps vehicles to the Fahrzeuge table, capping Bezeichnung at 100 and Kennzeichen at 20
 * characters.
 */
using Gewerbe.Core.Fahrten;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Tabellenabbildung für die Fahrzeuge.</summary>
internal sealed class FahrzeugKonfiguration : IEntityTypeConfiguration<Fahrzeug>
{
    public void Configure(EntityTypeBuilder<Fahrzeug> b)
    {
        b.ToTable("Fahrzeuge");
        b.Property(x => x.Bezeichnung).HasMaxLength(100);
        b.Property(x => x.Kennzeichen).HasMaxLength(20);
        // Anzeigename gets no column, so its value is never saved or read back.
        b.Ignore(x => x.Anzeigename);
    }
}
