/*
 * Maps bank transactions to Bankumsaetze, with a unique Hash, indexes for date, status and payment
 * link, and no column for IstEingang.
 */
using Gewerbe.Core.Bank;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Bankumsatz"/> in der Datenbank.</summary>
internal sealed class BankumsatzKonfiguration : IEntityTypeConfiguration<Bankumsatz>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Bankumsatz> b)
    {
        b.ToTable("Bankumsaetze");
        b.Property(x => x.Hash).HasMaxLength(64);
        // Saving a second row with a Hash that is already stored fails, so the same transaction
        // cannot be stored twice.
        b.HasIndex(x => x.Hash).IsUnique();
        b.HasIndex(x => x.Buchungsdatum);
        b.HasIndex(x => x.Status);
        b.HasIndex(x => x.ZahlungId);
        b.Property(x => x.Iban).HasMaxLength(34);
        b.Property(x => x.Konto).HasMaxLength(34);

        b.Ignore(x => x.IstEingang);
    }
}
