/*
 * Maps mileage-log trips to the Fahrten table, declares its update and delete triggers, indexes
 * the lookup keys and stores the three distance values through Skala4Konverter.
 */
using Gewerbe.Core.Fahrten;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Tabellenabbildung für die Fahrtenbuch-Einträge. Eine Fahrt ist nach dem
/// Anlegen auf Datenbankschicht gegen Änderung und Löschung gesperrt.</summary>
internal sealed class FahrtKonfiguration : IEntityTypeConfiguration<Fahrt>
{
    public void Configure(EntityTypeBuilder<Fahrt> b)
    {
        // HasTrigger does not create a trigger; it tells EF Core the table has one, so EF Core
        // writes save statements that do not rely on RETURNING.
        b.ToTable("Fahrten", t =>
        {
            t.HasTrigger("trg_Fahrten_Update");
            t.HasTrigger("trg_Fahrten_Delete");
        });

        // FahrzeugId leads the composite index, so it serves lookups by vehicle alone as well as
        // by vehicle plus a date range.
        b.HasIndex(x => new { x.FahrzeugId, x.Datum });
        b.HasIndex(x => x.ArbeitseintragId);
        b.HasIndex(x => x.BuchungId);

        b.Property(x => x.Start).HasMaxLength(200);
        b.Property(x => x.Ziel).HasMaxLength(200);
        b.Property(x => x.Zweck).HasMaxLength(300);
        b.Property(x => x.KmStart).HasConversion<Skala4Konverter>();
        b.Property(x => x.KmEnde).HasConversion<Skala4Konverter>();
        b.Property(x => x.Kilometer).HasConversion<Skala4Konverter>();
    }
}
