/*
 * Maps the licence state to Lizenzstand, with Code limited to 1000 characters and no column for
 * Gesperrt. SQLite does not enforce the length itself.
 */
using Gewerbe.Core.Lizenzierung;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Lizenzstand"/> in der Datenbank.</summary>
internal sealed class LizenzstandKonfiguration : IEntityTypeConfiguration<Lizenzstand>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Lizenzstand> b)
    {
        b.ToTable("Lizenzstand");
        b.Property(x => x.Code).HasMaxLength(1000);
        b.Ignore(x => x.Gesperrt);
    }
}
