/*
 * Collects what one delete operation covers. Ids are kept per entity kind in hash sets, so adding
 * the same id twice keeps a single entry. Folder and file paths are kept in plain lists.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kundenanliegen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Sammelt die Kennungen, Ordner und Dateien, die ein Löschvorgang umfasst.
/// </summary>
internal sealed class Loeschmenge
{
    public HashSet<Guid> Belege { get; } = [];
    public HashSet<Guid> Mahnungen { get; } = [];
    public HashSet<Guid> Nachweise { get; } = [];
    public HashSet<Guid> Archivdateien { get; } = [];
    public HashSet<Guid> Arbeitseintraege { get; } = [];
    public HashSet<Guid> Anliegen { get; } = [];
    public HashSet<Guid> Termine { get; } = [];
    public HashSet<Guid> Vertraege { get; } = [];
    public HashSet<Guid> Fahrten { get; } = [];
    public HashSet<Guid> Bankumsaetze { get; } = [];
    public HashSet<Guid> Historie { get; } = [];
    public HashSet<Guid> Kunden { get; } = [];
    public HashSet<Guid> NurProtokoll { get; } = [];
    /// <summary>
    /// Ordner and Dateien are lists, so a path added twice stays twice.
    /// </summary>
    public List<string> Ordner { get; } = [];
    public List<string> Dateien { get; } = [];

    /// <summary>
    /// Leer counts only the id sets, so a collection holding only folders or files still reports as
    /// empty.
    /// </summary>
    public bool Leer => Belege.Count + Mahnungen.Count + Nachweise.Count + Archivdateien.Count
        + Arbeitseintraege.Count + Anliegen.Count + Termine.Count + Vertraege.Count
        + Fahrten.Count + Bankumsaetze.Count + Historie.Count + Kunden.Count + NurProtokoll.Count == 0;
}
