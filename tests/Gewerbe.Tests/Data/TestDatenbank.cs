using Gewerbe.Data;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Tests.Data;

/// <summary>Ein Datenordner im Temp-Verzeichnis mit einer Datenbank, angelegt wie beim Programmstart.</summary>
public sealed class TestDatenbank : IDbContextFactory<GewerbeDbContext>, IDisposable
{
    public Datenpfade Pfade { get; } = new(Path.Combine(Path.GetTempPath(), "gewerbe-test-" + Guid.NewGuid().ToString("N")));

    public TestDatenbank()
    {
        using var ctx = CreateDbContext();
        DatenbankInitialisierung.InitialisierenAsync(ctx, netzlaufwerk: false).GetAwaiter().GetResult();
    }

    public GewerbeDbContext CreateDbContext() =>
        new(Datenbank.Konfiguriere(new DbContextOptionsBuilder<GewerbeDbContext>(), Pfade.Datenbank, null).Options
            is DbContextOptions<GewerbeDbContext> o ? o : throw new InvalidOperationException());

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Pfade.Basis, true);
    }
}
