/*
 * Maps the audit log to AuditEintraege, with a key the database assigns on insert and an index per
 * audited entity.
 */
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Gewerbe.Data;

/// <summary>Abbildung von <see cref="AuditEintrag"/> in der Datenbank.</summary>
internal sealed class AuditEintragKonfiguration : IEntityTypeConfiguration<AuditEintrag>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<AuditEintrag> b)
    {
        // HasTrigger does not create the triggers. It tells EF Core to save this table without a
        // RETURNING clause.
        b.ToTable("AuditEintraege", t =>
        {
            // Gelesen wird das Protokoll nur - jede Änderung würde die
            // Verkettung in Hash- und VorgaengerHash zerschlagen.
            t.HasTrigger("trg_AuditEintraege_Update");
            t.HasTrigger("trg_AuditEintraege_Delete");
        });

        b.HasKey(x => x.Id);
        b.Property(x => x.Id).ValueGeneratedOnAdd();
        // Finds every entry for one entity by type and id. A lookup by EntitaetId alone cannot use
        // this index, because EntitaetTyp comes first.
        b.HasIndex(x => new { x.EntitaetTyp, x.EntitaetId });
        b.Property(x => x.Hash).HasMaxLength(64);
        b.Property(x => x.VorgaengerHash).IsRequired().HasMaxLength(64);
    }
}
