/*
 * Maps catalogue items to the Artikel table, storing unit price and VAT rate through
 * Skala4Konverter; all other properties follow EF Core conventions.
 */
using Gewerbe.Core.Katalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

internal sealed class ArtikelKonfiguration : IEntityTypeConfiguration<Artikel>
{
    public void Configure(EntityTypeBuilder<Artikel> b)
    {
        b.ToTable("Artikel");
        b.Property(x => x.Einzelpreis).HasConversion<Skala4Konverter>();
        b.Property(x => x.UstSatz).HasConversion<Skala4Konverter>();
    }
}
