/*
 * Maps the file archive to two tables: Archivdateien holds one row per stored file with its
 * checksum, and Archivablagen holds that file's local storage path in a one-to-one dependent row.
 * Both tables declare update and delete triggers. By default, loading an Archivdatei brings its
 * Ablage along through AutoInclude.
 */
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

// Die Tabellenabbildung der Manifestseite des Belegarchivs: eine Zeile je archivierte
// Datei, mit ihrer SHA-256-Prüfsumme.
internal sealed class ArchivdateiKonfiguration : IEntityTypeConfiguration<Archivdatei>
{
    public void Configure(EntityTypeBuilder<Archivdatei> b)
    {
        b.ToTable("Archivdateien", t =>
        {
            // Der Zeileninhalt ist nach dem Anlegen auf Datenbankschicht unveraenderlich.
            t.HasTrigger("trg_Archivdateien_Update");
            t.HasTrigger("trg_Archivdateien_Delete");
        });

        b.HasIndex(x => new { x.BezugTyp, x.BezugId });
        // Ein relativer Pfad ist einmalig.
        b.HasIndex(x => x.RelativerPfad).IsUnique();
        // Sixty-four characters fit a SHA-256 digest written as hexadecimal.
        b.Property(x => x.Sha256).HasMaxLength(64);

        // Der ablagelokale Pfad ist geraeteabhaengig und traegt die Tabelle nicht.
        b.Ignore(x => x.AblagePfad);

        // Archivablage carries the foreign key, so it is the dependent side; deleting an
        // Archivdatei cascades to its Ablage row.
        b.HasOne(x => x.Ablage).WithOne()
            .HasForeignKey<Archivablage>(x => x.ArchivdateiId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Navigation(x => x.Ablage).AutoInclude();
    }
}

// Der ablagelokale Pfad einer Archivdatei: genau eine Zeile je Manifestzeile.
internal sealed class ArchivablageKonfiguration : IEntityTypeConfiguration<Archivablage>
{
    public void Configure(EntityTypeBuilder<Archivablage> b)
    {
        b.ToTable("Archivablagen", t =>
        {
            t.HasTrigger("trg_Archivablagen_Update");
            t.HasTrigger("trg_Archivablagen_Delete");
        });

        // Eine Ablagezeile je Manifestzeile, ein relativer Pfad einmalig.
        b.HasIndex(x => x.ArchivdateiId).IsUnique();
        b.HasIndex(x => x.RelativerPfad).IsUnique();
    }
}
