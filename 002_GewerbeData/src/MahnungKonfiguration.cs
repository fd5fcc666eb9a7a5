/*
 * Maps dunning letters to Mahnungen, guarded by update and delete triggers. Each letter links to
 * an invoice and a customer without cascading deletes, and its recipient address is stored in the
 * same row.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Mahnung"/> in der Datenbank.</summary>
internal sealed class MahnungKonfiguration : IEntityTypeConfiguration<Mahnung>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Mahnung> b)
    {
        b.ToTable("Mahnungen", t =>
        {
            // Declaring the triggers makes EF Core save this table without a RETURNING clause. It
            // does not create the triggers.
            t.HasTrigger("trg_Mahnungen_Update");
            t.HasTrigger("trg_Mahnungen_Delete");
        });

        b.Property(x => x.Nummer).HasMaxLength(40);
        b.HasIndex(x => x.Nummer).IsUnique();
        // Finds one invoice's letter at a given Stufe, or all of its letters through the leading
        // RechnungId.
        b.HasIndex(x => new { x.RechnungId, x.Stufe });

        b.Property(x => x.Zinssatz).HasConversion<Skala4Konverter>();

        // Kein Cascade: eine Mahnung ist ein festgeschriebener Beleg wie die
        // Rechnung selbst und folgt deren Löschsperre.
        b.HasOne<Beleg>().WithMany().HasForeignKey(x => x.RechnungId)
            .OnDelete(DeleteBehavior.Restrict);
        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        // The address lives in columns of the Mahnungen row, not in a table of its own. The fixed
        // Empfaenger_ names keep these columns stable if a property of the address type is
        // renamed.
        b.ComplexProperty(x => x.Empfaenger, a =>
        {
            a.Property(p => p.Zeile1).HasColumnName("Empfaenger_Zeile1");
            a.Property(p => p.Zeile2).HasColumnName("Empfaenger_Zeile2");
            a.Property(p => p.Strasse).HasColumnName("Empfaenger_Strasse");
            a.Property(p => p.Plz).HasColumnName("Empfaenger_Plz");
            a.Property(p => p.Ort).HasColumnName("Empfaenger_Ort");
            a.Property(p => p.Land).HasColumnName("Empfaenger_Land").HasMaxLength(2);
        });

        b.Ignore(x => x.Bezeichnung);
    }
}
