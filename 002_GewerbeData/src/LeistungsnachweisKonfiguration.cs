/*
 * Maps service records to Leistungsnachweise with a unique number, a customer link that blocks
 * customer deletion, hours and kilometres stored through Skala4Konverter, and two unmapped
 * members.
 */
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

internal sealed class LeistungsnachweisKonfiguration : IEntityTypeConfiguration<Leistungsnachweis>
{
    public void Configure(EntityTypeBuilder<Leistungsnachweis> b)
    {
        b.ToTable("Leistungsnachweise", t =>
        {
            // Ein unterschriebener Nachweis ist die Grundlage einer festgeschriebenen Rechnung.
            t.HasTrigger("trg_Leistungsnachweise_Update");
            t.HasTrigger("trg_Leistungsnachweise_Delete");
        });

        b.Property(x => x.Nummer).HasMaxLength(40);
        // Unique, so saving a second record with the same Nummer fails in the database.
        b.HasIndex(x => x.Nummer).IsUnique();
        b.HasIndex(x => x.KundeId);

        b.Property(x => x.Stunden).HasConversion<Skala4Konverter>();
        b.Property(x => x.Kilometer).HasConversion<Skala4Konverter>();
        b.Property(x => x.Unterzeichner).HasMaxLength(200);
        b.Property(x => x.Ort).HasMaxLength(200);

        // Restrict means a customer still referenced by any record cannot be deleted until those
        // records are gone.
        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Eintraege and IstUnterschrieben get no columns, so the database never stores them.
        b.Ignore(x => x.Eintraege);
        b.Ignore(x => x.IstUnterschrieben);
    }
}
