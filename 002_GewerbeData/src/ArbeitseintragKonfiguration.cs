/*
 * Maps time entries to Arbeitseintraege and stores hours, rate and kilometres through
 * Skala4Konverter. Each entry links to a customer, and that customer cannot be deleted while it
 * has entries.
 */
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Arbeitseintrag"/> in der Datenbank.</summary>
internal sealed class ArbeitseintragKonfiguration : IEntityTypeConfiguration<Arbeitseintrag>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Arbeitseintrag> b)
    {
        b.ToTable("Arbeitseintraege");

        b.Property(x => x.Stunden).HasConversion<Skala4Konverter>();
        b.Property(x => x.Stundensatz).HasConversion<Skala4Konverter>();
        b.Property(x => x.Kilometer).HasConversion<Skala4Konverter>();

        // Serves lookups of one customer's entries, optionally within a date range. KundeId comes
        // first, so a search by Datum alone cannot use this index.
        b.HasIndex(x => new { x.KundeId, x.Datum });
        b.HasIndex(x => x.Status);
        b.HasIndex(x => x.RechnungId);
        b.HasIndex(x => x.AnliegenId);

        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        // These four have no columns, so their values are never saved.
        b.Ignore(x => x.Betrag);
        b.Ignore(x => x.LaeuftTimer);
        b.Ignore(x => x.IstAbrechenbar);
        b.Ignore(x => x.IstBearbeitbar);
    }
}
