/*
 * Maps recurring invoices to WiederkehrendeRechnungen, with a customer key that blocks customer
 * deletes. Positionen and the derived totals are ignored, so this mapping stores none of them.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung der <see cref="WiederkehrendeRechnung"/> in der Datenbank.</summary>
internal sealed class WiederkehrendeRechnungKonfiguration : IEntityTypeConfiguration<WiederkehrendeRechnung>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<WiederkehrendeRechnung> b)
    {
        b.ToTable("WiederkehrendeRechnungen");

        // Aktiv comes first, so active invoices are read in NaechstesDatum order straight from the
        // index.
        b.HasIndex(x => new { x.Aktiv, x.NaechstesDatum });

        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        b.Ignore(x => x.Positionen);
        b.Ignore(x => x.IstBeendet);
        b.Ignore(x => x.SummeNetto);
        b.Ignore(x => x.Jahreswert);
    }
}
