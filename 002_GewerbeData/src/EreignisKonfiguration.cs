/*
 * Maps customer history events to Ereignisse with update and delete triggers, an index for reading
 * one customer's events in time order, and a customer link that blocks deleting a customer who has
 * events.
 */
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

internal sealed class EreignisKonfiguration : IEntityTypeConfiguration<Ereignis>
{
    public void Configure(EntityTypeBuilder<Ereignis> b)
    {
        b.ToTable("Ereignisse", t =>
        {
            // Die Chronik ist append-only, auch bei direktem SQL-Zugriff.
            t.HasTrigger("trg_Ereignisse_Update");
            t.HasTrigger("trg_Ereignisse_Delete");
        });
        b.HasIndex(x => new { x.KundeId, x.Zeitpunkt });
        b.HasOne<Kunde>().WithMany().HasForeignKey(x => x.KundeId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
