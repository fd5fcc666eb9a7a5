/*
 * Checks that a fresh TestDatenbank is built through the migrations: none are pending, exactly one
 * company profile row exists, and DatenbankInitialisierung reports no outstanding migration.
 */
using Gewerbe.Data.Dienste;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Tests.Data;

public class DatenbankTests
{
    [Fact]
    public async Task Erster_Start_legt_das_Schema_ueber_die_Migrationen_an()
    {
        using var db = new TestDatenbank();
        await using var ctx = db.CreateDbContext();
        Assert.Empty(await ctx.Database.GetPendingMigrationsAsync());
        Assert.Equal(1, await ctx.Firmenprofile.CountAsync());
        Assert.False(await DatenbankInitialisierung.MigrationAusstehendAsync(ctx));
    }
}
