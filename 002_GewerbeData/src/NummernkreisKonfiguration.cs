/*
 * Maps number ranges to Nummernkreise; each Schluessel may appear only once, so a key names a
 * single range, and Schluessel and Muster are capped at 40 characters.
 */
using Gewerbe.Core.Belege;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Tabellenabbildung für die Nummernkreise.</summary>
internal sealed class NummernkreisKonfiguration : IEntityTypeConfiguration<Nummernkreis>
{
    public void Configure(EntityTypeBuilder<Nummernkreis> b)
    {
        b.ToTable("Nummernkreise");
        b.HasIndex(x => x.Schluessel).IsUnique();
        b.Property(x => x.Schluessel).HasMaxLength(40);
        b.Property(x => x.Muster).HasMaxLength(40);
    }
}
