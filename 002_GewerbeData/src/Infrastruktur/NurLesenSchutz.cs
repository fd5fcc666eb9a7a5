/*
 * Checks EF Core saves and transaction starts against a Schreibschutz and, while it is Aktiv,
 * hands the decision to Schreibschutz.Pruefe. The sync and async variants of both hooks share the
 * same private Pruefe and return the incoming result unchanged, so a save or transaction that
 * passes the check runs normally. The check looks at the pending Added, Modified and Deleted
 * entries and lets a save through when every one of them is a Lizenzstand.
 */
using System.Data.Common;
using Gewerbe.Core.Lizenzierung;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Der Schreibschutz an der Datenbank: Solange er nach Ablauf der
/// Probezeit aktiv ist, wird jedes Speichern und jeder Beginn einer
/// Transaktion am Schreibschutz geprüft. Änderungen allein am
/// Lizenzstand bleiben erlaubt.
/// </summary>
public sealed class NurLesenSchutz : ISaveChangesInterceptor, IDbTransactionInterceptor
{
    /// <summary>
    /// Holds the Schreibschutz whose Aktiv flag and Pruefe call drive every check; the shown code
    /// sets it only in the constructor.
    /// </summary>
    private Schreibschutz ast;

    public NurLesenSchutz(Schreibschutz schutz)
    {
        ast = schutz;
    }

    public InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        Pruefe(eventData.Context, transaktion: false);
        // The result is passed on untouched, so this interceptor never suppresses or replaces a
        // save itself.
        return result;
    }

    public ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Pruefe(eventData.Context, transaktion: false);
        return ValueTask.FromResult(result);
    }

    /// <summary>Auch der Beginn einer Transaktion wird geprüft, damit ein
    /// Schreiben darin nicht am Schutz vorbeigeht.</summary>
    public InterceptionResult<DbTransaction> TransactionStarting(
        System.Data.Common.DbConnection connection,
        TransactionStartingEventData eventData,
        InterceptionResult<DbTransaction> result)
    {
        Pruefe(eventData.Context, transaktion: true);
        return result;
    }

    public ValueTask<InterceptionResult<DbTransaction>> TransactionStartingAsync(
        System.Data.Common.DbConnection connection,
        TransactionStartingEventData eventData,
        InterceptionResult<DbTransaction> result,
        CancellationToken cancellationToken = default)
    {
        Pruefe(eventData.Context, transaktion: true);
        return ValueTask.FromResult(result);
    }

    private void Pruefe(DbContext? ctx, bool transaktion)
    {
        if (!ast.Aktiv)
        {
            return;
        }
        // A null context yields an empty list, so only the transaktion flag then decides.
        var aenderungen = ctx?.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified
                   or EntityState.Deleted)
            .ToList() ?? [];
        // Ohne Änderungen wird nur der Beginn einer Transaktion geprüft;
        // Änderungen allein am Lizenzstand lässt der Schutz durch.
        if (aenderungen.Count == 0 ? !transaktion :
            aenderungen.All(e => e.Entity is Lizenzstand))
            return;
        // Reached when a transaction starts with nothing pending, or when at least one changed
        // entry is not a Lizenzstand; for example, a Modified Lizenzstand plus an Added booking
        // fails All and lands here.
        ast.Pruefe();
    }
}
