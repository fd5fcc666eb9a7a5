/*
 * Supplies the fixed German texts on what password encryption covers, what it leaves readable, and
 * the notices shown before unencrypted exports. Exporthinweis builds its notices from shared
 * blocks: Schutzgrenze is embedded in both the data access text and the tax package text, and the
 * package text also appends Weitergabe. Editing Schutzgrenze therefore changes both notices at
 * once. AuskunftDateiname uses the trimmed customer number, or "Kunde" when it is null, empty or
 * whitespace, plus the date as yyyy-MM-dd. For example, " K-17 " becomes "Datenauskunft_K-17_"
 * followed by the date and ".zip".
 */
namespace Gewerbe.Core.Datenschutz;

/// <summary>
/// Schutzumfang der Passwort‑Verschlüsselung.
/// Die Exporte sind bewusst NICHT verschlüsselt: Steuerbüro, Kunde und Amt
/// müssen sie ohne Josta und ohne Passwort öffnen können.
/// </summary>
public static class Schutzumfang
{
    /// <summary>Der verschlüsselte Umfang.</summary>
    public const string Geschuetzt =
        "Mit Passwortschutz verschlüsselt Josta die Datenbank, das Archiv "
        + "(Rechnungen, Belege und Kontoauszüge – ohne lesbare Dateinamen), die Dateien "
        + "zu Anliegen und im Belegeingang, das Logo und jede neue Sicherung.";

    /// <summary>
    /// Lead-in sentence for the NichtGeschuetzt items below; it holds no item itself, so a caller
    /// shows it before the list rather than as one of its entries.
    /// </summary>
    public const string NichtGeschuetztEinleitung = "Nicht geschützt sind:";

    /// <summary>
    /// Aufzählungspunkte zu dem, was nicht verschlüsselt ist.
    /// </summary>
    public static IReadOnlyList<string> NichtGeschuetzt { get; } =
    [
        "Exporte, die Sie speichern: Paket für die Steuerberatung, Datenauskunft, Buchungsliste (CSV) und DATEV-Stapel. Beim Paket und bei der Datenauskunft sagt Josta vorher, was darin steht.",
        "Dateien, die Sie mit einem anderen Programm öffnen oder per E-Mail senden: Dafür legt Josta kurz eine lesbare Kopie in Daten\\Temp an und räumt sie beim Start und Beenden auf.",
        "Die Namen der Dateien zu Anliegen und im Belegeingang, die Einstellungen (einstellungen.json) und das Protokoll in Daten\\Logs.",
        "Sicherungen aus der Zeit vor dem Einschalten – auch Kopien am zweiten Sicherungsort. Prüfen und löschen Sie diese selbst.",
    ];
}

/// <summary>
/// Hinweistexte für die Fenster, die unverschlüsselte Exporte erzeugen.
/// </summary>
public static class Exporthinweis
{
    /// <summary>Schutzgrenze – fester Baustein jedes Exporthinweises.</summary>
    public const string Schutzgrenze =
        "Die ZIP-Datei ist nicht mit Ihrem Josta-Passwort geschützt: Wer sie hat, kann sie "
        + "ohne Passwort öffnen – auch wenn Ihre Daten in Josta verschlüsselt sind.";

    /// <summary>Handhabung: Weitergabe auf einem geschützten Weg, Kopien löschen.</summary>
    public const string Weitergabe =
        "Geben Sie sie nur auf einem geschützten Weg weiter, z. B. über ein Upload-Portal, "
        + "persönlich oder auf einem verschlüsselten Datenträger – nicht als gewöhnlichen E-Mail-Anhang. "
        + "Löschen Sie Kopien, die Sie nicht mehr brauchen.";

    /// <summary>Datenauskunft – Was steht drin und wie wird sie herausgegeben.</summary>
    public const string Datenauskunft =
        "Die Auskunft enthält alle Daten, die Josta zu diesem Kunden gespeichert hat: "
        + "Stammdaten, Angebote, Rechnungen und Zahlungen, Mahnungen, Anliegen mit ihren Anlagen, Arbeitseinträge, "
        + "Termine, Fahrten, zugeordnete Bankumsätze, die Kundenhistorie und Kopien der archivierten Belege.\n\n"
        + Schutzgrenze + "\n\n"
        + "Übergeben Sie die Auskunft nur der betroffenen Person und auf einem geschützten Weg "
        + "(persönlich, verschlüsselt oder über ein sicheres Portal). "
        + "Der vorgeschlagene Dateiname enthält die Kundennummer, nicht den Namen.";

    /// <summary>Steuer‑Sammelpaket – eine Datei für Steuerberatung und Amt.</summary>
    public static string Steuerpaket(int jahr) =>
        $"Das Paket enthält Ihre EÜR {jahr} als PDF, die Buchungsliste (CSV), "
        + "alle Ausgangsrechnungen, die Belege Ihrer Ausgaben "
        + "und die Kontoauszüge des Jahres – bei hinterlegter DATEV-Beraternummer auch den DATEV-Buchungsstapel.\n\n"
        + Schutzgrenze + "\n\n"
        + Weitergabe;

    /// <summary>Dateiname der Datenauskunft mit der Kundennummer statt des Namens.</summary>
    public static string AuskunftDateiname(string kundennummer, DateOnly datum) =>
        $"Datenauskunft_{(string.IsNullOrWhiteSpace(kundennummer) ? "Kunde" : kundennummer.Trim())}_{datum:yyyy-MM-dd}.zip";
}
