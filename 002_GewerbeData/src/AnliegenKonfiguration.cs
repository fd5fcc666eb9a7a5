/*
 * Maps customer requests to Anliegen, with a unique number and a status index. The customer key
 * blocks deleting a customer who still has requests.
 */
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Anliegen"/> in der Datenbank.</summary>
internal sealed class AnliegenKonfiguration : IEntityTypeConfiguration<Anliegen>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Anliegen> b)
    {
        b.ToTable("Anliegen");

        b.Property(x => x.Nummer).HasMaxLength(40);
        b.HasIndex(x => x.Nummer).IsUnique();
        // Lists one customer's requests by receipt date straight from the index.
        b.HasIndex(x => new { x.KundeId, x.EingangAm });
        b.HasIndex(x => x.Status);

        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        b.Ignore(x => x.IstOffen);
    }
}
