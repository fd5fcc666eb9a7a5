/*
 * Lists catalogue articles and creates or updates them, with each call using its own context.
 * Saving runs the caller's delegate, checks the description and the tax rate, and writes only if
 * both checks pass.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Katalog;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Der Leistungskatalog: die Artikel und ihre Preise.
/// </summary>
public sealed class KatalogService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    public KatalogService(IDbContextFactory<GewerbeDbContext> fabrik) => _fabrik = fabrik;

    // --------------------------------------------------------------------------------------------

    /// <summary>Der gesamte Katalog; archivierte nur auf Wunsch.</summary>
    public async Task<IReadOnlyList<Artikel>> ListeAsync(
        bool mitArchivierten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var artikel = await ctx.Artikel.AsNoTracking()
            .Where(a => mitArchivierten || !a.Archiviert)
            .ToListAsync(ct);
        // Sorting happens after loading, case-insensitively by the current culture.
        return artikel.OrderBy(a => a.Bezeichnung, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Legt einen Artikel an (<paramref name="id"/> leer) oder ändert einen bestehenden.</summary>
    public async Task<Guid> SpeichernAsync(
        Guid? id, Action<Artikel> befuellen, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        Artikel artikel;
        // A null id means a new article, which is added to the context before filling so that the
        // same save inserts it.
        if (id is { } vorhandeneId)
            artikel = await ctx.Artikel.SingleAsync(a => a.Id == vorhandeneId, ct);
        else
        {
            artikel = new Artikel();
            ctx.Artikel.Add(artikel);
        }
        befuellen(artikel);
        if (string.IsNullOrWhiteSpace(artikel.Bezeichnung))
            throw new GeschaeftsregelException("Bitte eine Bezeichnung angeben.");
        // Both limits are allowed, so 0 and 100 pass while 101 or −1 is rejected. A throw here
        // skips SaveChangesAsync, so nothing is stored.
        if (artikel.UstSatz is < 0 or > 100)
            throw new GeschaeftsregelException("Der USt-Satz muss zwischen 0 und 100 % liegen.");
        await ctx.SaveChangesAsync(ct);
        // Returns the id of the updated or newly inserted article.
        return artikel.Id;
    }
}
