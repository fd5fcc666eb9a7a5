/*
 * Maps the bookkeeping tables for Entity Framework Core and sends every save through one pipeline.
 * Both save overrides open a transaction when none is active and something has changed, and then
 * call VorSpeichern before the base save. VorSpeichern first rejects forbidden edits to finalized
 * documents, reminders, service records and blocked customers. It then stamps creation and change
 * times, turns events queued on entities into Ereignis rows, and appends audit entries last. Each
 * new audit entry is hash-chained to the newest stored one, so the audit sees the stamped values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Katalog;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Lizenzierung;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Termine;
using Gewerbe.Core.Versand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Gewerbe.Data;

/// <summary>
/// Options go straight to the base DbContext, so the provider and connection are decided by whoever
/// builds them.
/// </summary>
public sealed class GewerbeDbContext(DbContextOptions<GewerbeDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Fachmeldung, wenn ein gesperrter Kunde fachlich verändert werden soll
    /// (siehe <see cref="PruefeSperre"/>) – einheitlich für Beleg, Anliegen,
    /// Termin, Arbeitseintrag, Ereignis.
    /// </summary>
    public const string GesperrtMeldung =
        "Dieser Kunde ist nach einem Löschantrag gesperrt (Art. 18 DSGVO). " +
        "Seine Daten werden nur noch aufbewahrt – neue Belege, Anliegen, Termine, " +
        "Historieneinträge oder Änderungen sind nicht mehr möglich.";

    // Kerntabellen
    public DbSet<Firmenprofil> Firmenprofile => Set<Firmenprofil>();
    /// <summary>
    /// Each set is a getter that calls Set&lt;T&gt;() on access rather than a stored field, so the
    /// set cannot be replaced from outside.
    /// </summary>
    public DbSet<Kunde> Kunden => Set<Kunde>();
    public DbSet<Artikel> Artikel => Set<Artikel>();
    public DbSet<Beleg> Belege => Set<Beleg>();
    public DbSet<BelegPosition> BelegPositionen => Set<BelegPosition>();
    public DbSet<Zahlung> Zahlungen => Set<Zahlung>();
    public DbSet<Nummernkreis> Nummernkreise => Set<Nummernkreis>();
    public DbSet<Ereignis> Ereignisse => Set<Ereignis>();
    public DbSet<Archivdatei> Archivdateien => Set<Archivdatei>();
    public DbSet<Archivablage> Archivablagen => Set<Archivablage>();
    public DbSet<AuditEintrag> AuditEintraege => Set<AuditEintrag>();

    // Weitere Fachtabellen
    public DbSet<Buchung> Buchungen => Set<Buchung>();
    public DbSet<Arbeitseintrag> Arbeitseintraege => Set<Arbeitseintrag>();
    public DbSet<Anliegen> Anliegen => Set<Anliegen>();
    public DbSet<Termin> Termine => Set<Termin>();
    public DbSet<Mahnung> Mahnungen => Set<Mahnung>();
    public DbSet<Basiszins> Basiszinsen => Set<Basiszins>();
    public DbSet<WiederkehrendeRechnung> WiederkehrendeRechnungen => Set<WiederkehrendeRechnung>();
    public DbSet<Bankumsatz> Bankumsaetze => Set<Bankumsatz>();
    public DbSet<Leistungsnachweis> Leistungsnachweise => Set<Leistungsnachweis>();
    public DbSet<Fahrzeug> Fahrzeuge => Set<Fahrzeug>();
    public DbSet<Fahrt> Fahrten => Set<Fahrt>();
    public DbSet<Lizenzstand> Lizenzstaende => Set<Lizenzstand>();

    /// <summary>
    /// Conventions here apply to every property of the given CLR type in all entities, so an enum
    /// added to the model without a line here is stored as EF's default integer.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // Eine Regel deckt Beträge *und* ihre nullbaren Gegenstücke ab.
        b.Properties<decimal>().HaveConversion<CentKonverter>();

        // Enums are stored by member name, so renaming a member leaves existing rows holding a
        // name that no longer parses. The length caps must also fit the longest member name.
        b.Properties<BelegTyp>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<BelegStatus>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Rechnungsart>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<FahrtArt>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<FahrzeugArt>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<EmailVersandweg>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<SmtpSicherheit>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<UstKategorie>().HaveConversion<string>().HaveMaxLength(4);
        b.Properties<Zahlungsart>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Kundentyp>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Taetigkeitsart>().HaveConversion<string>().HaveMaxLength(20);
        // Unlike the others, Rechtsform gets no length cap.
        b.Properties<Rechtsform>().HaveConversion<string>();
        b.Properties<BuchungsArt>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<ArbeitStatus>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<AnliegenStatus>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Kanal>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Prioritaet>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<TerminArt>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Intervall>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<UmsatzStatus>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<UstVoranmeldung>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<Kontenrahmen>().HaveConversion<string>().HaveMaxLength(10);
        b.Properties<EreignisTyp>().HaveConversion<string>().HaveMaxLength(30);
        b.Properties<ArchivArt>().HaveConversion<string>().HaveMaxLength(20);
        b.Properties<ERechnungFormat>().HaveConversion<string>().HaveMaxLength(20);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Vorgemerkte Ereignisse an den Entitäten werden beim Speichern zu Ereignis-Zeilen – keine eigene Tabelle.
        modelBuilder.Ignore<KundenEreignis>();
        // Ignore must come before this scan so the configurations cannot pull KundenEreignis into
        // the model as an entity.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(GewerbeDbContext).Assembly);

        // Entitäten bringen ihre Id selbst mit – die Datenbank erzeugt keine.
        foreach (var t in modelBuilder.Model.GetEntityTypes()
            .Where(t => typeof(Entitaet).IsAssignableFrom(t.ClrType)))
        {
            // This loop runs after the configurations are applied, so it also reaches entity types
            // that only they register. With ValueGeneratedNever, an Id left at its default is
            // saved as that default instead of being replaced.
            modelBuilder.Entity(t.ClrType).Property(nameof(Entitaet.Id)).ValueGeneratedNever();
        }
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Detect first so that HasChanges sees edits made directly to tracked entities.
        ChangeTracker.DetectChanges();
        // An open transaction belongs to the caller: the save joins it and leaves commit or
        // rollback to the caller. With no changes, no transaction is opened, but VorSpeichern
        // still runs, so events queued on unchanged entities are still written.
        if (Database.CurrentTransaction is not null || !ChangeTracker.HasChanges())
        {
            VorSpeichern();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        // If VorSpeichern or the base save throws, the transaction is disposed without commit and
        // everything rolls back, audit rows included.
        using var tx = Database.BeginTransaction();
        VorSpeichern();
        // The audit predecessor lookup inside VorSpeichern ran within this transaction, so reading
        // the last hash and writing the new chain happen together.
        var anzahl = base.SaveChanges(acceptAllChangesOnSuccess);
        tx.Commit();
        return anzahl;
    }

    /// <summary>
    /// Async twin of SaveChanges, with the same branches and order of steps.
    /// </summary>
    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        ChangeTracker.DetectChanges();
        if (Database.CurrentTransaction is not null || !ChangeTracker.HasChanges())
        {
            VorSpeichern();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        // await using rolls back on an exception or on cancellation before CommitAsync.
        await using var tx = await Database.BeginTransactionAsync(cancellationToken);
        VorSpeichern();
        var anzahl = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return anzahl;
    }

    /// <summary>
    /// Checks run before any stamping, so they see only the caller's own edits, and a rejected save
    /// leaves no stamps on the entities.
    /// </summary>
    private void VorSpeichern()
    {
        ChangeTracker.DetectChanges();
        // One timestamp serves the stamps, the events and the audit entries, so all rows of a save
        // share the same time.
        var jetzt = DateTime.UtcNow;

        // Festgeschriebene Belege sind unveränderlich – Status, Storno-Verweis und
        // Nachlass bleiben änderbar, bearbeitet wird über Korrektur/Gutschrift.
        PruefeFestschreibung();
        // Gesperrte Kunden (Art. 18 DSGVO) dürfen nicht fachlich verändert werden.
        PruefeSperre();

        foreach (var e in ChangeTracker.Entries<Entitaet>())
        {
            if (e.State == EntityState.Added)
            {
                // An ErstelltAm the caller already set is kept; only the default value is filled
                // in.
                if (e.Entity.ErstelltAm == default) e.Entity.ErstelltAm = jetzt;
                e.Entity.GeaendertAm = jetzt;
            }
            else if (e.State == EntityState.Modified)
            {
                // Deleted entities are not stamped.
                e.Entity.GeaendertAm = jetzt;
            }
        }

        // Ereignisdatensätze, die die Sachebene an ihren Entitäten liegen ließ, in diese
        // Transaktion überführen – eine Fachtat und ihr Datensatz werden gemeinsam geschrieben.
        var ereignisse = new List<Ereignis>();
        foreach (var e in ChangeTracker.Entries<Entitaet>().ToList())
        {
            // Detached and deleted entities add no events, and their queue is left untouched.
            if (e.State is EntityState.Detached or EntityState.Deleted) continue;
            foreach (var ereignis in e.Entity.OffeneEreignisse)
                ereignisse.Add(new Ereignis(ereignis.KundeId, jetzt, ereignis.Typ, ereignis.Titel, ereignis.Details, ereignis.BezugTyp, ereignis.BezugId, false));
            e.Entity.EreignisseUebernommen();
        }
        // These Ereignis rows are added after PruefeSperre has run, so automatic events for
        // blocked customers are not rejected.
        if (ereignisse.Count > 0)
        {
            Ereignisse.AddRange(ereignisse);
            ChangeTracker.DetectChanges();
        }

        // The audit runs last so that it records the final state, including the time stamps set
        // above.
        SchreibeAudit(jetzt);
    }

    private void PruefeSperre()
    {
        // Entsperren selbst ist die einzige an einen *gesperrten* Kunden erlaubte
        // Änderung – GesperrtAm der Originalkopie muss also geprüft werden, nicht der
        // gerade gesetzte Wert.
        foreach (var e in ChangeTracker.Entries<Kunde>())
        {
            if (e.State != EntityState.Modified) continue;
            // The stored value decides the case. The save that first sets GesperrtAm on a customer
            // passes, because its original value is still null.
            var gesperrtAm = (DateTime?)e.OriginalValues["GesperrtAm"];
            if (gesperrtAm is null) continue;
            // For a stored blocked customer, only GesperrtBis and GeaendertAm may be modified, and
            // GesperrtAm may be cleared. For example, changing the name together with GesperrtBis
            // throws. Added and deleted customers are not checked here.
            var aenderung = e.Properties.Any(p => p.IsModified
                && p.Metadata.Name is not (nameof(Kunde.GesperrtBis) or nameof(Kunde.GeaendertAm))
                && !(p.Metadata.Name == nameof(Kunde.GesperrtAm) && p.CurrentValue is null));
            if (aenderung)
                throw new GeschaeftsregelException(GesperrtMeldung);
        }

        var gesperrteKundenIds = new HashSet<Guid>();
        // Second check: collect the customer of every newly added dependent record.
        foreach (var e in ChangeTracker.Entries())
        {
            if (e.State != EntityState.Added) continue;
            var kundeId = e.Entity switch
            {
                Beleg b => (Guid?)b.KundeId,
                Anliegen a => a.KundeId,
                Termin t => t.KundeId,
                Arbeitseintrag a => a.KundeId,
                WiederkehrendeRechnung r => r.KundeId,
                Leistungsnachweis n => n.KundeId,
                Fahrt f => f.KundeId,
                // Nur manuell erfasste Ereignisse – automatische (Löschantrag,
                // Anonymisierung, …) müssen Kunden gerade setzen dürfen.
                Ereignis ereignis when ereignis.ManuellErfasst => ereignis.KundeId,
                _ => null,
            };
            // Records without a customer (a null KundeId) are skipped.
            if (kundeId is { } id) gesperrteKundenIds.Add(id);
        }
        if (gesperrteKundenIds.Count > 0)
        {
            // This reads stored rows only, in one untracked query. A customer blocked in this same
            // unsaved save, or one added in it, is not found and so does not block.
            var gesperrt = Kunden
                .AsNoTracking()
                .Any(k => gesperrteKundenIds.Contains(k.Id) && k.GesperrtAm != null);
            if (gesperrt)
                throw new GeschaeftsregelException(GesperrtMeldung);
        }
    }

    // Nach Festschreibung dürfen nur noch Status, Storno-Verweis und Nachlass gesetzt werden.
    private static readonly HashSet<string> ErlaubtNachFestschreibung =
        [nameof(Beleg.Status), nameof(Beleg.StorniertDurchId), nameof(Beleg.Nachlass), nameof(Beleg.GeaendertAm)];

    /// <summary>
    /// The list of Belege is kept so that positions can be matched to their parent Beleg further
    /// down.
    /// </summary>
    private void PruefeFestschreibung()
    {
        var belege = ChangeTracker.Entries<Beleg>().ToList();

        foreach (var e in belege)
        {
            if (e.State is not (EntityState.Modified or EntityState.Deleted)) continue;
            // The original flag decides the case, so the save that sets Festgeschrieben may still
            // change anything else. Only later saves are restricted.
            if (!(bool)e.OriginalValues["Festgeschrieben"]) continue;

            if (e.State == EntityState.Deleted) throw new BelegFestgeschriebenException(e.Entity.Nummer);
            // Any modified field inside a complex property is rejected whatever its name. Changing
            // only Status passes, but Status plus a complex-property field throws.
            bool nurErlaubteFelder = !e.Properties.Any(p => p.IsModified
                && !ErlaubtNachFestschreibung.Contains(p.Metadata.Name))
            && !e.ComplexProperties.SelectMany(c => c.Properties)
                .Any(p => p.IsModified);
            if (!nurErlaubteFelder) throw new BelegFestgeschriebenException(e.Entity.Nummer);
        }

        // Mahnungen sind archiviert und unveränderlich
        foreach (var e in ChangeTracker.Entries<Mahnung>())
        {
            if (e.State is not (EntityState.Modified or EntityState.Deleted)) continue;
            // No finalized flag is consulted here, so every stored reminder is locked. An entry
            // marked Modified with no modified property still passes.
            if (e.State == EntityState.Deleted || e.Properties.Any(p => p.IsModified && p.Metadata.Name != nameof(Mahnung.GeaendertAm)))
                throw new GeschaeftsregelException($"Die Mahnung {e.Entity.Nummer} ist archiviert und kann nicht mehr geändert werden.");
        }

        // Leistungsnachweise sind archiviert und unveränderlich
        foreach (var e in ChangeTracker.Entries<Leistungsnachweis>())
        {
            if (e.State is not (EntityState.Modified or EntityState.Deleted)) continue;
            if (e.State == EntityState.Deleted || e.Properties.Any(p => p.IsModified && p.Metadata.Name != nameof(Leistungsnachweis.GeaendertAm)))
                throw new GeschaeftsregelException($"Der Leistungsnachweis {e.Entity.Nummer} ist archiviert und kann nicht mehr geändert werden.");
        }

        // Positionen festgeschriebener Belege sind festgeschrieben
        foreach (var e in ChangeTracker.Entries<BelegPosition>())
        {
            // Added, modified and deleted positions are all checked against their parent.
            if (e.State is EntityState.Detached or EntityState.Unchanged) continue;
            // The parent is looked up only among tracked Belege, so a position whose Beleg is not
            // tracked passes this check.
            var beleg = belege.FirstOrDefault(b => b.Entity.Id == e.Entity.BelegId);
            // A Beleg that is itself being added is skipped, so positions can still be saved
            // together with a Beleg created finalized in the same save.
            if (beleg is not null && beleg.State != EntityState.Added && (bool)beleg.OriginalValues["Festgeschrieben"])
                throw new BelegFestgeschriebenException(beleg.Entity.Nummer);
        }
    }

    // ---- Änderungsprotokoll ----

    private static readonly JsonSerializerOptions AuditJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Enums wie "Rechnung"/"EUeR" statt roher Zahlen – lesbares Protokoll.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Hängt für jede Änderung einen <see cref="AuditEintrag"/> an die aktuelle
    /// Transaktion an. Der zu verkettende Vorgänger ist der höchste bestehende Eintrag –
    /// damit bleibt die Kette auch bei mehreren Speichervorgängen pro Transaktion korrekt.
    /// </summary>
    private void SchreibeAudit(DateTime jetzt)
    {
        // Name of the operating-system account running the process, not an application user.
        var benutzer = Environment.UserName;
        var neu = new List<AuditEintrag>();

        foreach (var e in ChangeTracker.Entries())
        {
            // Also skips Lizenzstand, so license changes leave no audit trail.
            if (e.Entity is AuditEintrag or Ereignis or Lizenzstand) continue;   // das Protokoll protokolliert sich nicht selbst
            if (e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;

            // Only the first key property is recorded, and an entity without a key gets "".
            var aggregatId = e.Properties.FirstOrDefault(p => p.Metadata.IsPrimaryKey())?.CurrentValue?.ToString() ?? "";
            var entitaetTyp = e.Metadata.ClrType.Name;
            string? vorher = null, nachher = null;

            // Added records the full new row, Deleted the full old row, and Modified only the
            // changed properties on both sides. Changing Nachlass on a Beleg gives vorher and
            // nachher containing just Nachlass and GeaendertAm.
            switch (e.State)
            {
                case EntityState.Added:
                    nachher = Json(Werte(e, original: false, nurGeaendert: false));
                    break;
                case EntityState.Modified:
                    vorher = Json(Werte(e, original: true, nurGeaendert: true));
                    nachher = Json(Werte(e, original: false, nurGeaendert: true));
                    break;
                case EntityState.Deleted:
                    vorher = Json(Werte(e, original: true, nurGeaendert: false));
                    break;
            }

            // The fallback can only be Deleted, because the states were filtered above.
            var aktion = e.State switch
            {
                EntityState.Added => "Angelegt",
                EntityState.Modified => "Geaendert",
                _ => "Geloescht",
            };

            neu.Add(new AuditEintrag(jetzt, benutzer, aktion, entitaetTyp, aggregatId, vorher, nachher));
        }

        // With nothing to record, the predecessor query is never sent.
        if (neu.Count == 0) return;

        // On an empty table the chain starts from "". Entries from earlier saves in the same
        // transaction are already in the database and are seen here.
        var vorgaenger = AuditEintraege
            .AsNoTracking()
            .OrderByDescending(a => a.Id)
            .Select(a => a.Hash)
            .FirstOrDefault() ?? "";

        // Entries chain in change-tracker order, each to the hash of the one before it.
        foreach (var a in neu)
        {
            a.Verkette(vorgaenger);
            vorgaenger = a.Hash;
        }

        AuditEintraege.AddRange(neu);
    }

    /// <summary>
    /// Collects property values by name, optionally only the modified ones. Complex-property fields
    /// are keyed "Complex.Field".
    /// </summary>
    private static Dictionary<string, object?> Werte(EntityEntry e, bool original, bool nurGeaendert)
    {
        var werte = new Dictionary<string, object?>();
        foreach (var p in e.Properties)
        {
            if (nurGeaendert && !p.IsModified) continue;
            // These are the entity-side CLR values, so decimals appear as decimals and not in the
            // converted database form.
            werte[p.Metadata.Name] = original ? p.OriginalValue : p.CurrentValue;
        }
        foreach (var c in e.ComplexProperties)
        {
            foreach (var p in c.Properties)
            {
                if (nurGeaendert && !p.IsModified) continue;
                werte[c.Metadata.Name + "." + p.Metadata.Name] = original ? p.OriginalValue : p.CurrentValue;
            }
        }
        return werte;
    }

    /// <summary>
    /// The shared options write enums by name and leave non-ASCII characters such as umlauts
    /// unescaped.
    /// </summary>
    private static string Json(Dictionary<string, object?> werte) => JsonSerializer.Serialize(werte, AuditJson);
}
