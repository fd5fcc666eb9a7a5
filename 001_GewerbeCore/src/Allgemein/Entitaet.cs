/*
 * Base class of every stored entity: it creates its own Guid id, carries the creation and change
 * times and queues customer events. GewerbeDbContext sets the times on saving and moves the queued
 * events into Ereignis rows written in the same transaction.
 */
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Basis aller gespeicherten Entitäten: bringt ihre Id selbst mit, trägt die Zeitstempel, die der
/// Kontext beim Speichern setzt, und sammelt Kundenereignisse, die mit ihr geschrieben werden.
/// </summary>
public abstract class Entitaet
{
    private readonly List<KundenEreignis> _offeneEreignisse = [];

    public Guid Id { get; private set; } = Guid.NewGuid();
    public DateTime ErstelltAm { get; set; }
    public DateTime GeaendertAm { get; set; }

    /// <summary>Ereignisse, die beim nächsten Speichern in die Kundenhistorie gehen.</summary>
    public IReadOnlyList<KundenEreignis> OffeneEreignisse => _offeneEreignisse;

    protected void Melde(KundenEreignis ereignis) => _offeneEreignisse.Add(ereignis);

    public void EreignisseUebernommen() => _offeneEreignisse.Clear();
}
