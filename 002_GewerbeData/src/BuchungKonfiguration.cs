/*
 * Maps bookkeeping entries to the Buchungen table, with a unique entry number, indexes on the two
 * dates and length limits. EF Core calls Configure once while it builds the model.
 */
using Gewerbe.Core.Finanzen;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Buchung"/> in der Datenbank.</summary>
internal sealed class BuchungKonfiguration : IEntityTypeConfiguration<Buchung>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Buchung> b)
    {
        b.ToTable("Buchungen");

        b.Property(x => x.Nummer).HasMaxLength(40);
        // Saving a second entry with an existing Nummer fails with a database error.
        b.HasIndex(x => x.Nummer).IsUnique();
        b.HasIndex(x => x.Belegdatum);
        b.HasIndex(x => x.BezahltAm);

        b.Property(x => x.UstSatz).HasConversion<Skala4Konverter>();
        b.Property(x => x.Kategorie).HasMaxLength(40);
        b.Property(x => x.Infotext).HasMaxLength(150);

        // No columns are created for these, so queries translated to SQL cannot filter on them.
        b.Ignore(x => x.Netto);
        b.Ignore(x => x.IstBezahlt);
        b.Ignore(x => x.KategorieInfo);
    }
}
