/*
 * Sets up a throwaway data folder in the temp directory whose database goes through the same
 * initialisation the program runs at start, plus a clock the test sets by hand. TestDatenbank also
 * acts as the context factory that services receive. Every context it hands out therefore points
 * at the same database file and carries the interceptors given to the constructor.
 */
using Gewerbe.Data;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Gewerbe.Tests.Data;

/// <summary>Ein Datenordner im Temp-Verzeichnis mit einer Datenbank, angelegt wie beim Programmstart.</summary>
public sealed class TestDatenbank : IDbContextFactory<GewerbeDbContext>, IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel tests out of each other's folders.
    /// </summary>
    public Datenpfade Pfade { get; } = new(Path.Combine(Path.GetTempPath(), "gewerbe-test-" + Guid.NewGuid().ToString("N")));

    private readonly IInterceptor[] _abfangen;

    public TestDatenbank(params IInterceptor[] abfangen)
    {
        // This must be assigned before CreateDbContext below, because that call already reads the
        // interceptors.
        _abfangen = abfangen;
        using var ctx = CreateDbContext();
        // A constructor cannot await, so it blocks on the async setup; netzlaufwerk stays off for
        // the local temp folder.
        DatenbankInitialisierung.InitialisierenAsync(ctx, netzlaufwerk: false).GetAwaiter().GetResult();
    }

    public GewerbeDbContext CreateDbContext() =>
        new((DbContextOptions<GewerbeDbContext>)Datenbank.Konfiguriere(new DbContextOptionsBuilder<GewerbeDbContext>(), Pfade.Datenbank, null)
            .AddInterceptors(_abfangen).Options);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // recursive delete removes the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Pfade.Basis, true);
    }
}

/// <summary>Eine Uhr, die der Test stellt.</summary>
public sealed class TestUhr(DateOnly heute) : Gewerbe.Core.Allgemein.IUhr
{
    public DateOnly Heute { get; set; } = heute;
    /// <summary>
    /// Returns noon UTC on the set day; for example, 2026-03-02 gives 2026-03-02T12:00Z.
    /// </summary>
    public DateTime JetztUtc => Heute.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc);
}
