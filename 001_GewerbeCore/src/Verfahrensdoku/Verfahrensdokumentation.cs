/*
 * Turns the company profile, the owner's documentation answers and the system settings into a
 * printable process-documentation object, with no state kept between calls. A single static method
 * builds a fixed list of chapters in output order. Each chapter holds sections of text lines. Many
 * lines pick one of two fixed texts depending on a flag from one of the three inputs, and
 * free-text answers fall back to default wording through the helper OderErsatz. An optional chapter is
 * added from the owner's free text. The header pairs, the address lines and the chapters are then
 * passed together into the print record.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Verfahrensdoku;

/// <summary>
/// Erzeugt eine Verfahrensdokumentation (GoBD) für das Programm.
/// Die Texte werden aus dem Firmenprofil, den Angaben zur Verfahrensdokumentation und den Systemangaben generiert.
/// </summary>
public static class Verfahrensdokumentation
{
    /// <summary>
    /// Builds every text from its arguments alone, so calling it twice with the same inputs gives
    /// the same content. The date and version each appear twice in the result: once formatted
    /// inside the header pairs, and once passed raw to the record. Flags are read from all three
    /// inputs: the profile (small-business status, e-invoice default, tax advice), the settings
    /// (portable mode, bank import, encryption, backup on exit) and the answers (replacing
    /// scanning).
    /// </summary>
    public static VerfahrensdokuDruck Erzeuge(
        Firmenprofil p,
        VerfahrensdokuAngaben a,
        SystemAngaben s,
        DateOnly datum,
        string version)
    {
        // Resolves the responsible person in a chain: the owner's answer first, then the profile's
        // signatory, then the display name. For example, if the answer is blank and the signatory
        // is "M. Muster", the result is "M. Muster". The display name is the last fallback and is
        // used as it stands, without trimming. The value is computed once and reused in the
        // organisation section, the header and the record, so all three always agree.
        string verantwortlich = OderErsatz(a.Verantwortlich, OderErsatz(p.Unterzeichner, p.Anzeigename));
        // The standard VAT rate is only mentioned under regular taxation. For a small business it
        // is not shown at all, because no VAT is charged.
        string ust = p.IstKleinunternehmer
            ? "Kleinunternehmer nach § 19 UStG: Es wird keine Umsatzsteuer ausgewiesen; Vorsteuer wird nicht abgezogen."
            : "Regelbesteuerung; Umsatzsteuer wird ausgewiesen (Standardsatz " + Geld.FormatProzent(p.StandardUstSatz) + ").";

        // Chapters and sections appear in exactly the order of this list. A section with a null
        // heading stands directly under its chapter title. The activity and the tax number are
        // only added when they are not blank. The address line is interpolated without checks, so
        // a missing part becomes empty text. The numbering-scheme section has one line per entry
        // in the settings and no lines when there are none. Unlike OderErsatz, the scan-folder and
        // second-backup-folder checks treat only null or empty as unset, so a folder of spaces
        // counts as set. The retention rule lines are joined with "; ". The archive file count is
        // inserted as the number it is at the moment of generation.
        var kapitel = new List<DokuKapitel>
        {
            new("Allgemeine Beschreibung",
            [
                new DokuAbschnitt("Unternehmen",
                [
                    p.Anzeigename + ", " + RechtsformRegeln.Anzeige(p.Rechtsform)
                        + (string.IsNullOrWhiteSpace(p.Taetigkeit) ? "." : " – Tätigkeit: " + p.Taetigkeit.Trim() + "."),
                    $"Anschrift: {p.Strasse}, {p.Plz} {p.Ort}."
                        + (string.IsNullOrWhiteSpace(p.Steuernummer) ? "" : " Steuernummer: " + p.Steuernummer + "."),
                    ust,
                    "Gewinnermittlung durch Einnahmen-Überschuss-Rechnung (§ 4 Abs. 3 EStG) nach dem Zufluss- und Abflussprinzip (§ 11 EStG).",
                ]),
                new DokuAbschnitt("Organisation und Verantwortlichkeiten",
                [
                    $"Verantwortlich für Buchführung, Belegablage und diese Dokumentation: {verantwortlich}.",
                    $"Zugriff auf das System: {OderErsatz(a.Zugriff, "nur die verantwortliche Person")}",
                    $"Steuerberatung: {OderErsatz(a.Steuerberatung, p.MitSteuerberatung ? "ja (siehe Einstellungen)" : "keine")}.",
                ]),
                new DokuAbschnitt("Eingesetzte Systeme",
                [
                    $"• Josta (Version {s.AppVersion}; bis Version 0.7.0 „Gewerbe“) für Angebote, Rechnungen, Zahlungen, Ausgaben, Belegarchiv und EÜR – "
                        + (s.Portabel ? "als portable Anwendung ohne Installation." : "als lokal installierte Anwendung."),
                    $"• Rechner und Speicherort: {OderErsatz(a.Geraet, "Windows-PC")}; Datenordner: {s.Datenordner}.",
                    $"• Weitere Systeme: {OderErsatz(a.WeitereSysteme, "Online-Banking der Hausbank (Kontoauszüge)")}.",
                ]),
            ]),
            new("Anwenderdokumentation (Abläufe)",
            [
                new DokuAbschnitt("Angebote und Ausgangsrechnungen",
                [
                    "Angebote und Rechnungen werden als Entwurf erfasst. Vor dem Stellen prüft das Programm die Pflichtangaben nach § 14 Abs. 4 UStG (bzw. § 33 UStDV für Kleinbetragsrechnungen); fehlende Angaben verhindern das Stellen.",
                    "Beim Stellen wird die nächste Nummer aus einem fortlaufenden Nummernkreis vergeben, der Beleg festgeschrieben und als PDF/A unveränderbar archiviert. Gestellte Belege können nicht geändert oder gelöscht werden; Korrekturen erfolgen ausschließlich durch eine Stornorechnung mit Bezug auf das Original und eine neue Rechnung oder – bei einer Minderung des Entgelts – durch eine Rechnungskorrektur (Preisnachlass) mit eigener Nummer aus dem Rechnungskreis und Bezug auf die Rechnung; die Rechnung bleibt unverändert, nur ihr offener Betrag sinkt.",
                    p.ZugferdStandard
                        ? "Rechnungen an Firmenkunden werden zusätzlich als E-Rechnung im Format ZUGFeRD (EN 16931) erzeugt; Behörden erhalten XRechnung. Die strukturierten Daten werden vor dem Archivieren automatisch gegengeprüft."
                        : "E-Rechnungen (ZUGFeRD/XRechnung) werden je Kunde nach dessen Wunsch erzeugt.",
                    "Der Versand erfolgt per E-Mail (Outlook-Entwurf mit dem archivierten Original) oder auf Papier; der Versand wird in der Kundenhistorie vermerkt.",
                ]),
                new DokuAbschnitt("Nummernkreise",
                    s.Nummernkreise.Select(n => "• " + n.Name + ": " + n.Format).ToList()),
                new DokuAbschnitt("Übernahme von Altdaten (Umstieg aus einem anderen Programm)",
                [
                    "Bestandskunden können aus einer Excel- oder CSV-Liste übernommen werden. Jede Zeile wird vorher geprüft (Pflichtangaben, Formate, Dubletten) und erst nach Bestätigung angelegt bzw. ergänzt; jede Übernahme steht in der Kundenhistorie und im Änderungsprotokoll.",
                    "Rechnungen aus dem bisherigen Programm werden mit ihrer ursprünglichen Nummer übernommen und sofort festgeschrieben. Die Originaldatei (PDF bzw. E-Rechnung) wird unverändert mit Prüfsumme archiviert; das Programm erzeugt für sie kein eigenes PDF. Erfasst werden die Kopfdaten und der Rechnungsbetrag je Steuersatz, Zahlungen mit dem tatsächlichen Zahlungsdatum.",
                    "Damit keine Rechnungsnummer doppelt vergeben wird, prüft das Programm nach der Übernahme den Rechnungsnummernkreis und setzt ihn auf Wunsch hinter der höchsten übernommenen Nummer fort. Die Daten und Belege des bisherigen Programms werden für die Dauer der Aufbewahrungsfrist zusätzlich in ihrer ursprünglichen Form aufbewahrt.",
                ]),
                new DokuAbschnitt("Zahlungseingang, Bank und Mahnwesen",
                [
                    s.Bankimport
                        ? "Kontoauszüge werden als CAMT.053 oder CSV aus dem Online-Banking importiert; die Originaldatei wird archiviert. Zahlungen werden über Rechnungsnummer und Betrag automatisch zugeordnet; unklare Fälle werden manuell geprüft und zugeordnet."
                        : "Zahlungseingänge werden anhand der Kontoauszüge manuell an der jeweiligen Rechnung erfasst.",
                    "Überfällige Rechnungen werden über das Mahnwesen angemahnt (Zahlungserinnerung, 1. Mahnung, letzte Mahnung). Mahnungen werden nummeriert und unveränderbar archiviert.",
                ]),
                new DokuAbschnitt("Eingangsrechnungen und Belege",
                [
                    "E-Rechnungen (XRechnung, ZUGFeRD) werden automatisch erkannt und ausgelesen; die empfangene Originaldatei (XML bzw. PDF mit XML) wird unverändert mit Prüfsumme archiviert. Andere Belege (PDF, Foto, Scan) werden der Ausgabe als Datei beigefügt.",
                    s.ScanOrdner is { Length: > 0 } so
                        ? "Papierbelege werden gescannt; neue Dateien im Scan-Ordner (" + so + ") übernimmt das Programm in den Belegeingang. Die Texterkennung (offline, Windows) schlägt Angaben vor; jeder Beleg wird vor dem Erfassen manuell geprüft."
                        : "Papierbelege werden bei Bedarf gescannt oder fotografiert und der Ausgabe beigefügt; erkannte Angaben werden manuell geprüft.",
                    $"Aufbewahrung der Papierbelege: {OderErsatz(a.Papierablage, "im Büro, chronologisch nach Jahr abgelegt")}.",
                    a.ErsetzendesScannen
                        ? "Ersetzendes Scannen: Papierbelege werden nach dem Scannen und der Kontrolle von Lesbarkeit und Vollständigkeit vernichtet. Ausgenommen sind Belege, deren Original aufbewahrt werden muss (z. B. Zollbelege)."
                        : "Papierbelege werden auch nach dem Scannen im Original aufbewahrt (kein ersetzendes Scannen).",
                ]),
                new DokuAbschnitt("Arbeitsprotokoll und Leistungsnachweise",
                [
                    "Arbeitszeiten und Fahrten werden im Arbeitsprotokoll erfasst und daraus abgerechnet. Abgerechnete Einträge sind mit der Rechnung verknüpft.",
                    "Leistungsnachweise werden nummeriert, auf Wunsch vom Kunden unterschrieben und unveränderbar als PDF/A archiviert.",
                ]),
                new DokuAbschnitt("Jahresabschluss und Steuerberatung",
                [
                    $"Die EÜR wird aus den erfassten Zahlungen ermittelt. Für die Steuerberatung werden EÜR-Übersicht, Buchungsliste, Belege und ein DATEV-Buchungsstapel (Kontenrahmen {p.Kontenrahmen}) exportiert.",
                ]),
            ]),
            new("Technische Systemdokumentation",
            [
                new DokuAbschnitt(null,
                [
                    "Datenhaltung in einer SQLite-Datenbank im Datenordner; Dokumente (PDF, XML, Bilder) im Unterordner „Archiv“, gegliedert nach Jahr und Art.",
                    $"Jede archivierte Datei erhält beim Speichern eine SHA-256-Prüfsumme und einen Schreibschutz (derzeit {s.AnzahlArchivdateien} Dateien). "
                        + "Archivierte Dateien werden nie überschrieben; das Programm prüft Vorhandensein und Prüfsumme auf Wunsch.",
                    "Festgeschriebene Belege, Mahnungen, Leistungsnachweise und Archiveinträge sind zusätzlich durch Datenbank-Trigger gegen Änderung und Löschung geschützt.",
                    "Alle Änderungen an Daten werden in einem Änderungsprotokoll mit Zeitpunkt, Benutzer sowie alten und neuen Werten festgehalten. Die Einträge sind über eine Hash-Kette verbunden, sodass nachträgliche Änderungen erkennbar sind.",
                    "Archivformate: PDF/A-3B für erzeugte Belege, XML (EN 16931) für E-Rechnungen, Originalformat für empfangene Belege.",
                    s.Verschluesselt
                        ? "Datenbank, Archiv und Dokumente sind mit einem App-Passwort verschlüsselt (AES-256). Das Programm stellt alle Unterlagen jederzeit entschlüsselt zur Ansicht und zum Export bereit; der Wiederherstellungsschlüssel wird sicher verwahrt. Archivdateien tragen dabei neutrale Dateinamen; Zuordnung, lesbarer Name und Prüfsumme stehen in der Datenbank. Ältere Archivdateien mit lesbarem Namen verlegt das Programm beim Start unter einen neutralen Namen: Der Archiveintrag bleibt unverändert, der neue Ablageort wird zusätzlich gespeichert und protokolliert, die Prüfsumme vor und nach dem Verlegen geprüft."
                        : "Die Daten werden unverschlüsselt gespeichert; der Schutz erfolgt über das Windows-Benutzerkonto bzw. die Laufwerksverschlüsselung.",
                ]),
            ]),
            new("Betriebsdokumentation",
            [
                new DokuAbschnitt("Datensicherung",
                [
                    s.BackupBeimBeenden
                        ? "Beim Beenden des Programms wird automatisch eine Sicherung erstellt (Datenbank, Archiv, Dokumente, Vorlagen). Aufbewahrt werden die jeweils letzten Sicherungen je Tag (7), Woche (4) und Monat (12)."
                        : "Sicherungen werden manuell über die Einstellungen erstellt.",
                    s.ZusatzBackupOrdner is { Length: > 0 } zo
                        ? "Jede Sicherung wird zusätzlich nach " + zo + " kopiert (eigener Unterordner dieses Datenbestands). Die Kopie wird erst unter einem vorläufigen Namen geschrieben und mit dem Original verglichen; scheitert sie, zeigt das Programm bis zur nächsten gelungenen Sicherung eine Warnung an."
                        : "Ein zweiter Sicherungsort ist nicht eingerichtet.",
                    $"Weitere Sicherung: {OderErsatz(a.Datensicherung, "keine")}.",
                    "Vor jedem Programm-Update mit Datenbankänderung wird automatisch eine Sicherung angelegt. Die Wiederherstellung ist über die Einstellungen möglich; die Sicherung wird dabei vorher vollständig geprüft, bei Fehlern bleibt der bisherige Stand unverändert.",
                ]),
                new DokuAbschnitt("Aufbewahrung und Löschung",
                [
                    "Aufbewahrungsfristen, wie das Programm sie anwendet (§ 147 Abs. 3 und 4 AO, § 14b UStG): " + string.Join("; ", Aufbewahrung.RegelZeilen)
                        + ". Jede Frist beginnt mit dem Ende des Kalenderjahres der letzten Eintragung (z. B. der letzten Zahlung oder Mahnung) und endet am 31. Dezember des letzten Fristjahres. Gehören Unterlagen zusammen (z. B. Angebot, Rechnung und Mahnung), gilt für alle die längste Frist.",
                    "Gelöscht wird nie automatisch. Nach Ablauf der Frist zeigt die Fristenbereinigung jede betroffene Unterlage einzeln an (Vorgang, Leistungsnachweis, Fahrt, Bankumsatz, Kontoauszug mit Kunde, Datum, Betrag und Frist); gelöscht wird genau die vom Nutzer bestätigte Auswahl, nach der Bestätigung, dass keine Ablaufhemmung besteht (§ 147 Abs. 3 Satz 5 AO, z. B. laufende Außenprüfung, Einspruch oder vorläufige Festsetzung). Hat sich ein Eintrag seit der Anzeige geändert, wird nichts gelöscht.",
                    "Löschanträge (Art. 17 DSGVO): Daten ohne Aufbewahrungspflicht (E-Mail, Telefon, Website, Notizen, Anliegen, Termine, Kundenhistorie) werden sofort gelöscht; aufbewahrungspflichtige Unterlagen samt Name und Anschrift bleiben bis zum Fristende gesperrt (Art. 17 Abs. 3 lit. b, Art. 18 DSGVO) und werden danach mit dem Kunden gelöscht. Auskünfte nach Art. 15 DSGVO werden aus dem Programm erstellt.",
                    "Das Änderungsprotokoll behält zu gelöschten Datensätzen einen Vermerk ohne personenbezogenen Inhalt; die Hash-Kette bleibt prüfbar. Datensicherungen enthalten gelöschte Daten, bis sie durch neuere Sicherungen ersetzt werden.",
                ]),
            ]),
            new("Internes Kontrollsystem",
            [
                new DokuAbschnitt(null,
                [
                    "• Pflichtangabenprüfung vor jedem Stellen einer Rechnung; Festschreibung und lückenlose Nummernkreise.",
                    "• Selbstprüfung erzeugter E-Rechnungen und Plausibilitätsprüfung empfangener E-Rechnungen (Summen, Pflichtfelder).",
                    "• Übersicht „Termine & Fristen“ mit offenen Posten, zu stellenden Rechnungen, Mahnungen, eigenen Zahlungen und Steuerterminen.",
                    "• Umsatzgrenzen-Wächter für die Kleinunternehmerregelung (25.000 € / 100.000 €).",
                    "• Regelmäßige Prüfung von Archiv (Prüfsummen) und Änderungsprotokoll (Hash-Kette, abgeglichen mit dem in der neuesten Sicherung vermerkten Kettenende) über die Einstellungen.",
                ]),
            ]),
        };

        // The supplement chapter is only added when the free text contains something other than
        // whitespace. It always comes after all the fixed chapters.
        if (!string.IsNullOrWhiteSpace(a.Sonstiges))
        {
            // Carriage returns are removed and the text is split at line feeds, giving one
            // paragraph per line. Empty lines are dropped, so "a\r\n\r\nb" becomes the two lines
            // "a" and "b". Lines made only of spaces are kept, and no line is trimmed.
            kapitel.Add(new DokuKapitel("Ergänzungen",
                [new DokuAbschnitt(null, a.Sonstiges.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))]));
        }

        // The header pairs follow a fixed order: version, date (formatted through
        // Geld.FormatDatum), responsible person, then the program name with the application
        // version from the settings.
        var kopf = new List<(string Bezeichnung, string Wert)>
        {
            ("Version", version),
            ("Stand", Geld.FormatDatum(datum)),
            ("Verantwortlich", verantwortlich),
            ("Erstellt mit", "Josta " + s.AppVersion),
        };

        // The address block keeps only its non-blank lines, so it has zero to two entries. A null
        // street becomes "" and is dropped. Postcode and town are joined with a space and then
        // trimmed, so if only the town is set, " Musterstadt" becomes "Musterstadt". If both are
        // missing, the lone space trims to "" and that line is dropped too.
        return new VerfahrensdokuDruck(
            p.Anzeigename,
            new[] { p.Strasse ?? "", (p.Plz + " " + p.Ort).Trim() }.Where(z => !string.IsNullOrWhiteSpace(z)).ToList(),
            kopf,
            kapitel,
            version,
            datum,
            verantwortlich);
    }

    /// <summary>
    /// Returns the trimmed value when it holds any non-whitespace text. Otherwise it returns the
    /// fallback exactly as given, without trimming it. For example, OderErsatz("  Büro  ", "x") gives
    /// "Büro", while OderErsatz(null, "keine") and OderErsatz("   ", "keine") both give "keine". Nesting calls forms
    /// a chain of fallbacks, as the responsible-person line shows. The method is internal, so other
    /// code in the same assembly can use it.
    /// </summary>
    internal static string OderErsatz(string? wert, string ersatz) => string.IsNullOrWhiteSpace(wert) ? ersatz : wert.Trim();
}
