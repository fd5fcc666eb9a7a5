/*
 * Maps appointments to Termine. Ort and Regel are stored as text of up to 200 characters, while
 * seven properties such as Wiederholung and Daten are ignored and so never saved.
 */
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="Termin"/> in der Datenbank.</summary>
internal sealed class TerminKonfiguration : IEntityTypeConfiguration<Termin>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<Termin> b)
    {
        b.ToTable("Termine");

        // With Erledigt first, open appointments sorted by date are read straight from this index.
        b.HasIndex(x => new { x.Erledigt, x.Datum });
        b.HasIndex(x => x.KundeId);

        b.Property(x => x.Ort).HasMaxLength(200);
        b.Property(x => x.Regel).HasMaxLength(200);

        b.Ignore(x => x.Wiederholung);
        b.Ignore(x => x.IstSerie);
        b.Ignore(x => x.Ganztaegig);
        b.Ignore(x => x.DauerTage);
        b.Ignore(x => x.AusnahmeDaten);
        b.Ignore(x => x.Daten);
        b.Ignore(x => x.HatVorkommen);
    }
}
