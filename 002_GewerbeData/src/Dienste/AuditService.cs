/*
 * Verifies the audit log as a linked hash chain in three passes over all entries, loaded in Id
 * order. The passes check each entry's own hash, then that no two entries share a predecessor,
 * then that a walk from the chain start reaches every entry. An optional anchor from a backup is
 * then compared with the entry it names and with the count up to that entry. The result pairs the
 * entry count with the first failure message, or with null when every check passes.
 */
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Protokoll-Prüfung (Hash-Kette) und Abfrage des Sicherheitsprotokolls.</summary>
public sealed class AuditService(IDbContextFactory<GewerbeDbContext> fabrik)
{
    /// <summary>Prüft die Hash-Kette des Protokolls und liefert die Anzahl der Einträge sowie ggf. eine Fehlerbeschreibung.
    /// Mit Anker wird zusätzlich der Endstand einer Sicherung abgeglichen.</summary>
    public async Task<(int Anzahl, string? Fehler)> KettePruefenAsync(Kettenanker? anker = null, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        List<AuditEintrag> alle = await ctx.AuditEintraege.AsNoTracking().OrderBy(a => a.Id).ToListAsync(ct);
        if (alle.Count == 0)
        {
            // leeres Protokoll, obwohl die Sicherung Einträge kannte
            return anker is { Anzahl: > 0 } ? (0, $"Das Protokoll ist leer, die Sicherung vom {anker.Zeitpunkt:dd.MM.yyyy HH:mm} kennt aber {anker.Anzahl} Einträge.") : (0, null);
        }
        foreach (AuditEintrag eintrag in alle)
        {
            if (!eintrag.IstUnversehrt())
            {
                return (alle.Count, $"Eintrag {eintrag.Id} wurde verändert (Hash stimmt nicht).");
            }
        }
        Dictionary<string, AuditEintrag> nach = new();
        foreach (AuditEintrag eintrag in alle)
        {
            // Keying by predecessor hash lets the walk below find each entry's successor in one
            // lookup; a second entry with the same predecessor is reported as a branch.
            if (!nach.TryAdd(eintrag.VorgaengerHash, eintrag))
            {
                return (alle.Count, $"Die Kette ist verzweigt bei Eintrag {eintrag.Id}.");
            }
        }
        string aktuell = "";
        int gesehen = 0;
        // Example with five entries A to E, each naming the previous entry's Hash: if C is
        // deleted, the walk reaches A and B, then finds no entry naming B's hash. That gives
        // gesehen 2 against 4 entries, so 2 are reported as not linked.
        while (nach.TryGetValue(aktuell, out AuditEintrag? naechster))
        {
            gesehen++;
            aktuell = naechster.Hash;
        }
        if (gesehen != alle.Count)
        {
            return (alle.Count, $"Die Kette ist unterbrochen – {alle.Count - gesehen} Einträge sind nicht verknüpft (gelöscht oder eingefügt?).");
        }
        if (anker != null)
        {
            // Endstand gegen die Sicherung: der Eintrag mit dieser Nummer muss da sein und diesen Hash haben
            string herkunft = $"Die Sicherung vom {anker.Zeitpunkt:dd.MM.yyyy HH:mm}";
            AuditEintrag? letzter = alle.FirstOrDefault(e => e.Id == anker.LetzteId);
            if (letzter == null || letzter.Hash != anker.LetzterHash)
            {
                return (alle.Count, $"{herkunft} kennt Eintrag {anker.LetzteId} mit anderem Inhalt bzw. er fehlt hier – wurde das Protokoll ersetzt oder eine ältere Sicherung wiederhergestellt?");
            }
            // die Anzahl der Einträge bis zu dieser Nummer muss ebenfalls passen
            if (alle.Count(e => e.Id <= anker.LetzteId) != anker.Anzahl)
            {
                return (alle.Count, $"{herkunft} kennt {anker.Anzahl} Einträge bis Nr. {anker.LetzteId}, hier sind es andere.");
            }
        }
        return (alle.Count, null);
    }

    /// <summary>Die letzten Einträge des Sicherheitsprotokolls, neueste zuerst (Anzeige in den Einstellungen).</summary>
    public async Task<IReadOnlyList<AuditEintrag>> LetzteAsync(int anzahl, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // Newest first by Id; anzahl caps how many entries are returned.
        return await ctx.AuditEintraege.AsNoTracking().OrderByDescending(a => a.Id).Take(anzahl).ToListAsync(ct);
    }
}
