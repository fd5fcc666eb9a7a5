/*
 * Serves the company profile, its logo file and the number ranges. Each async method opens its own
 * database context from the factory and disposes it at the end, so no tracked state carries over
 * between calls. The profile and the "Rechnung" number range are read with SingleAsync, so each
 * must exist exactly once, or the call throws. Logo import copies a checked image into the
 * template folder, through the Tresor when one is given, and returns a path relative to the base
 * folder that LogoLaden resolves back. The invoice-number setup can only be changed while no
 * numbered document of a counting type exists.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Eigenes Firma-Profil lesen/ändern sowie Stammdaten-Abfragen. Das Logo wird in den Vorlagen-Ordner importiert.</summary>
public sealed class ProfilService(IDbContextFactory<GewerbeDbContext> fabrik, IDatenpfade pfade, IUhr uhr, Tresor? tresor = null, Schreibschutz? schutz = null)
{
    /// <summary>Endungen, die als Logo-Bilddatei angenommen werden.</summary>
    public static readonly string[] LogoEndungen = [".png", ".jpg", ".jpeg"];

    /// <summary>Höchstgröße einer Logo-Datei (5 MB) – darüber wird nicht importiert (Datei wird nicht geladen).</summary>
    public const long MaxLogoBytes = 5 * 1024 * 1024;

    /// <summary>Liefert das Firmenprofil für Anzeige und Druck.</summary>
    public async Task<Firmenprofil> LadenAsync(CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one profile row exists; AsNoTracking suits this
        // because the result is only read.
        return await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
    }

    /// <summary>Ob schon Kunden bzw. Rechnungen vorhanden sind.</summary>
    public async Task<(bool HatKunden, bool HatBelege)> EinstiegAsync(CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        bool hatKunden = await ctx.Kunden.AnyAsync(ct);
        // Only invoices count here, unlike EinrichtungsstandAsync, which counts documents of any
        // type.
        bool hatBelege = await ctx.Belege.AnyAsync(b => b.Typ == BelegTyp.Rechnung, ct);
        return (hatKunden, hatBelege);
    }

    /// <summary>Ändert das Firmenprofil und speichert.</summary>
    public async Task SpeichernAsync(Action<Firmenprofil> aendern, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        Firmenprofil profil = await ctx.Firmenprofile.SingleAsync(ct);
        // The callback edits the tracked entity; nothing reaches the database until
        // SaveChangesAsync below.
        aendern(profil);
        // Reconciles before validation, so Pruefe sees the adjusted state.
        profil.TaetigkeitsartAbgleichen();
        // Feldregeln prüfen – bei Fehlern wird nicht gespeichert
        IReadOnlyDictionary<string, string> fehler = profil.Pruefe();
        if (fehler.Count > 0)
        {
            // Throwing leaves the context to be disposed unsaved, so all edits made by the
            // callback are discarded. The messages are joined into one bullet list, for example
            // "…Eingaben:\n• A\n• B" for two errors.
            throw new GeschaeftsregelException("Bitte korrigieren Sie folgende Eingaben:\n• " + string.Join("\n• ", fehler.Values));
        }
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Übernimmt eine ausgewählte Bilddatei (PNG/JPG/JPEG) als Logo – Kopie in den Vorlagen-Ordner unter
    /// eindeutigem Namen. Liefert den RELATIVEN Pfad.</summary>
    /// <exception cref="GeschaeftsregelException">Nicht unterstützte Endung, ungültige Bilddatei, Datei zu groß (>5 MB) oder Schreibschutz aktiv.</exception>
    public string LogoImportieren(string quelldatei)
    {
        // Checked first, so under write protection the source file is not even read.
        schutz?.Pruefe();
        // Lower-casing lets ".PNG" or ".Jpg" pass the extension check.
        string ext = Path.GetExtension(quelldatei).ToLowerInvariant();
        if (!LogoEndungen.Contains(ext))
        {
            throw new GeschaeftsregelException("Bitte ein Logo im Format PNG oder JPG wählen.");
        }
        (byte[] inhalt, Bilddatei.Info info) = Bilddatei.Lese(quelldatei, MaxLogoBytes);
        // Zeitstempelname; eine vorhandene Datei wird nicht überschrieben
        string relativ = $"logo_{DateTime.Now:yyyyMMddHHmmss}{info.Endung}";
        string absolut = Path.Combine(pfade.Vorlagen, relativ);
        if (File.Exists(absolut))
        {
            // The second import within the same second lands here instead of overwriting the first
            // logo.
            throw new GeschaeftsregelException("Bitte einen Moment warten und das Logo erneut wählen.");
        }
        if (tresor != null)
        {
            tresor.SchreibeDatei(absolut, inhalt);
        }
        else
        {
            File.WriteAllBytes(absolut, inhalt);
        }
        // Relative to pfade.Basis, so the stored profile path stays valid when LogoLaden resolves
        // it through pfade.Absolut.
        return Path.GetRelativePath(pfade.Basis, absolut);
    }

    /// <summary>Liest die Logo-Datei eines Profils (Bytes; null, wenn keine konfiguriert oder die Datei fehlt).</summary>
    public byte[]? LogoLaden(Firmenprofil profil) => LogoLaden(profil.LogoPfad);

    /// <summary>Wie oben, nimmt aber den Logo-Pfad entgegen. Keine erkannte Bilddatei wird nicht geladen.</summary>
    public byte[]? LogoLaden(string? logoPfad)
    {
        if (string.IsNullOrWhiteSpace(logoPfad))
        {
            return null;
        }
        try
        {
            string absolut = pfade.Absolut(logoPfad);
            // The size limit is applied before reading, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(absolut) || new FileInfo(absolut).Length > MaxLogoBytes + 32)
            {
                return null;   // Zusatzlänge einer verschlüsselten Datei aufgeschlagen
            }
            // Tresor ggf. nötig (Datei verschlüsselt geschrieben) – sonst Datei direkt
            byte[] daten = tresor?.LeseDatei(absolut) ?? File.ReadAllBytes(absolut);
            return Bilddatei.Erkenne(daten) == null ? null : daten;   // keine erkannte Bilddatei: kein Logo
        }
        catch (Exception ex) when (ex is GeschaeftsregelException or IOException) { return null; }   // Logo einfach weglassen
    }

    // --- Nummernkreise ---

    /// <summary>Liefert alle Nummernkreise – bei jedem wird die Vorschau auf die NÄCHSTE Nummer mitgeliefert
    /// (ohne Zähler zu verändern), damit die Anzeige direkt darstellbar ist.</summary>
    public async Task<IReadOnlyList<NummernkreisInfo>> NummernkreiseAsync(CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // Sorting by Bezeichnung and computing the preview happen in memory after loading.
        // Vorschau uses uhr.Heute and only reads the counter, so listing never changes any number.
        List<Nummernkreis> kreise = await ctx.Nummernkreise.AsNoTracking().ToListAsync(ct);
        return kreise
            .OrderBy(k => k.Bezeichnung)
            .Select(k => new NummernkreisInfo(k.Schluessel, k.Bezeichnung, k.Muster, k.JaehrlichZuruecksetzen, k.LetzteNummer, k.Vorschau(uhr.Heute)))
            .ToList();
    }

    /// <summary>Ändert Format, jährlichen Neubeginn und Zählerstand eines Nummernkreises (Schlüssel) und speichert.</summary>
    public async Task NummernkreisAendernAsync(string schluessel, string muster, bool jaehrlich, int letzteNummer, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // An unknown key makes SingleAsync throw; nothing is saved in that case.
        Nummernkreis k = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == schluessel, ct);
        k.Aendere(muster, jaehrlich, letzteNummer);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Einrichtungsstand für den Ersteinrichtungs-Assistenten: ob schon Kunden bzw. Belege vorhanden sind und
    /// der Stand der Rechnungsnummern.</summary>
    public async Task<Einrichtungsstand> EinrichtungsstandAsync(CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        bool hatKunden = await ctx.Kunden.AnyAsync(ct);
        bool hatBelege = await ctx.Belege.AnyAsync(ct);
        // Reuses the same context, so all three values come from one connection.
        RechnungsnummernStand rechnungsnummern = await RechnungsnummernAsync(ctx, ct);
        return new Einrichtungsstand(hatKunden, hatBelege, rechnungsnummern);
    }

    /// <summary>Richtet das Nummernformat des Nummernkreises „Rechnung" ein (Schritt „Rechnungsnummern" des Assistenten):
    /// ohne Vorgabe wird ein vorhandener Zählerstand auf die Voreinstellung zurückgesetzt. Wurde schon eine Nummer
    /// vergeben, ist die Nummernfolge hier nicht mehr änderbar.</summary>
    public async Task<RechnungsnummernStand> RechnungsnummernEinrichtenAsync(Nummernstart? start, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // The guard runs before anything is loaded or changed, so a refused call writes nothing.
        if (await NummernVergebenAsync(ctx, ct))
        {
            throw new GeschaeftsregelException(
                "Es wurden schon Rechnungsnummern vergeben – die Nummernfolge lässt sich hier nicht mehr ändern. " +
                "Anpassen unter „Einstellungen“ > „Nummernkreise“.");
        }
        Nummernkreis rechnung = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == "Rechnung", ct);
        // Only the "Rechnung" range is touched; an explicit start replaces pattern, yearly reset,
        // year and counter in one step.
        if (start != null)
        {
            rechnung.Einrichten(start.Muster, start.JaehrlichNeu, start.Jahr, start.LetzteNummer);
        }
        else if (rechnung.LetzteNummer > 0 || rechnung.Jahr > 0)   // Zählerstand vorhanden – auf die Voreinstellung zurücksetzen
        {
            // When start is null and the counter is already at zero, neither branch runs and
            // SaveChangesAsync has nothing to write.
            rechnung.Einrichten("RE-{JJJJ}-{NNNN}", true, 0, 0);
        }
        await ctx.SaveChangesAsync(ct);
        // The state is read back after saving, so the returned preview reflects the stored values.
        return await RechnungsnummernAsync(ctx, ct);
    }

    private async Task<RechnungsnummernStand> RechnungsnummernAsync(GewerbeDbContext ctx, CancellationToken ct)
    {
        Nummernkreis rechnung = await ctx.Nummernkreise.AsNoTracking().SingleAsync(k => k.Schluessel == "Rechnung", ct);
        return new RechnungsnummernStand(rechnung.Muster, rechnung.JaehrlichZuruecksetzen, rechnung.Jahr, rechnung.LetzteNummer,
            rechnung.Vorschau(uhr.Heute), await NummernVergebenAsync(ctx, ct));
    }

    private static Task<bool> NummernVergebenAsync(GewerbeDbContext ctx, CancellationToken ct) =>
        ctx.Belege.AnyAsync(b => b.Nummer != null, ct);
}

/// <summary>Was für den Einrichtungs-Assistenten schon vorhanden ist.</summary>
public sealed record Einrichtungsstand(bool HatKunden, bool HatBelege, RechnungsnummernStand? Rechnungsnummern);

/// <summary>Stand der Rechnungsnummern im Nummernkreis „Rechnung": aktuelles Format, Zähler, die Vorschau auf die
/// nächste Nummer sowie ob schon Nummern vergeben wurden.</summary>
public sealed record RechnungsnummernStand(string Muster, bool JaehrlichNeu, int Jahr, int LetzteNummer, string Naechste, bool Vergeben);
