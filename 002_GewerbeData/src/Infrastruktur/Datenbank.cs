/*
 * Opens SQLite connections outside the pool, so a file is released once closed, and points an EF
 * Core context at the database file, with or without password. BackupService and Umschluesselung
 * open connections with it; DienstKonfiguration configures the context factory through it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>Direkte SQLite-Verbindungen neben EF Core, etwa zum Umschlüsseln und Sichern.</summary>
public static class Datenbank
{
    /// <summary>
    /// Öffnet die Datei mit einer eigenen Verbindung außerhalb des Pools, sodass sie nach dem
    /// Schließen nichts mehr festhält; <paramref name="passwort"/> null = unverschlüsselt.
    /// </summary>
    public static SqliteConnection OeffneOhnePool(string datei, string? passwort)
    {
        var verbindung = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = datei,
            Pooling = false,
            Password = passwort ?? "",
        }.ToString());
        verbindung.Open();
        return verbindung;
    }

    /// <summary>Richtet einen Kontext auf die Datenbankdatei ein; <paramref name="passwort"/> null = unverschlüsselt.</summary>
    public static DbContextOptionsBuilder Konfiguriere(DbContextOptionsBuilder optionen, string datei, string? passwort) =>
        optionen.UseSqlite(new SqliteConnectionStringBuilder { DataSource = datei, Password = passwort ?? "" }.ToString());
}
