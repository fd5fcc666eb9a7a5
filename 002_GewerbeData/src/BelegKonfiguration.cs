/*
 * Maps documents, their line items and payments to three tables. Belege owns Positionen and
 * Zahlungen through cascading foreign keys, embeds the recipient address as prefixed columns and
 * links to a customer that it keeps from being deleted. Belege and BelegPositionen declare
 * database triggers, so EF Core shapes its save statements for tables with triggers. Totals,
 * display texts and flags are computed members left unmapped.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Tabellenabbildung für Belege, Positionen und Zahlungen.</summary>
internal sealed class BelegKonfiguration : IEntityTypeConfiguration<Beleg>
{
    public void Configure(EntityTypeBuilder<Beleg> b)
    {
        b.ToTable("Belege", t =>
        {
            // Eingriff unterhalb der Anwendung: ein festgeschriebener Beleg ist nicht veraenderbar,
            // nicht einmal mit direktem SQL-Zugriff.
            t.HasTrigger("trg_Belege_Festschreibung_Update");
            t.HasTrigger("trg_Belege_Festschreibung_Delete");
        });

        b.Property(x => x.Nummer).HasMaxLength(40);
        // The filter keeps rows without a number out of the index, so any number of unnumbered
        // documents can coexist while each assigned number stays unique.
        b.HasIndex(x => x.Nummer).IsUnique().HasFilter("Nummer IS NOT NULL");
        b.HasIndex(x => new { x.KundeId, x.Belegdatum });
        b.HasIndex(x => new { x.Typ, x.Status });
        b.HasIndex(x => x.QuellBelegId);
        b.HasIndex(x => x.AnliegenId);

        b.Ignore(x => x.Leistungspositionen);
        b.Ignore(x => x.IstOffenerAuftrag);
        // Empfaenger has no table or key of its own; its fields become columns of Belege, named
        // with the Empfaenger_ prefix so they stay apart from the document's own columns.
        b.ComplexProperty(x => x.Empfaenger, a =>
        {
            a.Property(p => p.Zeile1).HasColumnName("Empfaenger_Zeile1");
            a.Property(p => p.Zeile2).HasColumnName("Empfaenger_Zeile2");
            a.Property(p => p.Strasse).HasColumnName("Empfaenger_Strasse");
            a.Property(p => p.Plz).HasColumnName("Empfaenger_Plz");
            a.Property(p => p.Ort).HasColumnName("Empfaenger_Ort");
            a.Property(p => p.Land).HasColumnName("Empfaenger_Land").HasMaxLength(2);
        });

        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Cascade: deleting a document also deletes its positions in the same save.
        b.HasMany(x => x.Positionen).WithOne()
            .HasForeignKey(p => p.BelegId).OnDelete(DeleteBehavior.Cascade);
        // EF Core fills and tracks the collection through its backing field rather than through
        // the property.
        b.Navigation(x => x.Positionen)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        b.HasMany(x => x.Zahlungen).WithOne()
            .HasForeignKey(z => z.BelegId).OnDelete(DeleteBehavior.Cascade);
        b.Navigation(x => x.Zahlungen)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Abgeleitetes: Berechnung statt Speicherung.
        b.Ignore(x => x.Bezahlt);
        b.Ignore(x => x.Forderung);
        b.Ignore(x => x.OffenerBetrag);
        b.Ignore(x => x.Bezeichnung);
        b.Ignore(x => x.Anzeigenummer);
        b.Ignore(x => x.IstLoeschbar);
    }
}

internal sealed class BelegPositionKonfiguration : IEntityTypeConfiguration<BelegPosition>
{
    public void Configure(EntityTypeBuilder<BelegPosition> b)
    {
        b.ToTable("BelegPositionen", t =>
        {
            // Eine Position am festgeschriebenen Beleg ist auf Datenbankschicht gesperrt,
            // nicht nur in der Anwendung.
            t.HasTrigger("trg_BelegPositionen_Insert");
            t.HasTrigger("trg_BelegPositionen_Update");
            t.HasTrigger("trg_BelegPositionen_Delete");
        });
        b.Property(x => x.Menge).HasConversion<Skala4Konverter>();
        b.Property(x => x.Einzelpreis).HasConversion<Skala4Konverter>();
        b.Property(x => x.RabattProzent).HasConversion<Skala4Konverter>();
        b.Property(x => x.UstSatz).HasConversion<Skala4Konverter>();
        // Supports reading one document's positions in Reihenfolge order.
        b.HasIndex(x => new { x.BelegId, x.Reihenfolge });
        b.Ignore(x => x.IstAbzug);
    }
}

internal sealed class ZahlungKonfiguration : IEntityTypeConfiguration<Zahlung>
{
    public void Configure(EntityTypeBuilder<Zahlung> b)
    {
        b.ToTable("Zahlungen");
        // Indexed so payments can be queried by date range without a full scan.
        b.HasIndex(x => x.Datum);
    }
}
