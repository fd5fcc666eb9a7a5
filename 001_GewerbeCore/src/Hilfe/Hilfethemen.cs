/*
 * Builds the help-page topics as data. Each topic carries a key, a title, an icon glyph, a
 * one-line teaser, a lowercase space-separated string of search words and an ordered list of typed
 * blocks (paragraph, heading, step, bullet, row, note, folder). The list is built anew on every
 * call because the backup and data topics insert paths from the supplied context's data folder.
 * Two topics also pull lines from the data-protection namespace, the unprotected items and the
 * retention rules, and spread them in as bullets. Every block list passes through Nummerieren,
 * which numbers consecutive steps, and Finde picks one topic by key.
 */
using Gewerbe.Core.Datenschutz;

namespace Gewerbe.Core.Hilfe;

/// <summary>
/// Die Themen der Hilfe-Seite – schrittweise Anleitungen wie „Josta updaten" oder
/// „Installation". Leicht erweiterbar: neue <see cref="Hilfethema"/> in
/// <see cref="Hilfethemen.Alle"/> anlegen genügt. Der Datenordner wird je nach
/// Installation eingesetzt.
/// </summary>
public static class Hilfethemen
{
    /// <summary>
    /// Each constant is passed as the first argument of exactly one Hilfethema in Alle. Finde
    /// compares against them with ordinal, case-sensitive string equality, so a caller must pass
    /// the exact lowercase value. Adding a topic means adding a key here and a matching entry in
    /// Alle. A duplicate key would leave the later topic unreachable through Finde, because
    /// FirstOrDefault stops at the first match.
    /// </summary>
    public const string Installation = "installation";
    public const string Update = "update";
    public const string Datensicherung = "datensicherung";
    /// <summary>
    /// Key of the topic that shows the data folder itself. The backup topic instead shows the
    /// folder's Backups subfolder, and both paths are taken from the context when Alle runs.
    /// </summary>
    public const string Daten = "daten";
    public const string Datenschutz = "datenschutz";
    public const string Lizenz = "lizenz";

    /// <summary>Alle Themen dieser Installation mit ihren Platzhaltern aufgelöst.</summary>
    public static IReadOnlyList<Hilfethema> Alle(HilfeKontext kontext) =>
    [
        new Hilfethema(Installation,
            "Installation", "\uE7B8", "Josta braucht keine Installation – entpacken und starten.",
            "installieren einrichten entpacken zip starten verknüpfung desktop taskleiste smartscreen windows geschützt", Nummerieren(
            [
                Absatz("Josta wird nicht installiert: Das Programm läuft direkt aus seinem Ordner – auch von einem USB-Stick. Es braucht Windows 10 oder 11 (64 Bit). Internet ist nur für Updates und den E-Mail-Versand nötig."),
                Ueberschrift("So geht’s"),
                Schritt("Den Ordner „Josta“ aus dem ZIP an einen Ort mit Schreibrechten kopieren, z. B. nach „Dokumente\\Josta“ – nicht nach „C:\\Programme“."),
                Schritt("„Josta.exe“ im Ordner „Josta“ starten."),
                Schritt("Beim ersten Start „Neu beginnen“ wählen – oder die Daten übernehmen, mit denen Sie Josta schon in einem anderen Ordner oder auf einem anderen PC benutzt haben."),
                Schritt("Bei „Neu beginnen“ führt der Einrichtungsassistent durch Ihre Angaben für Rechnungen, die Rechnungsnummern, Logo und Datensicherung. „Später“ geht jederzeit – Sie finden ihn unter „Hilfe & Feedback“ > „Einrichtungsassistent starten“."),
                Hinweis("Für eine Verknüpfung auf dem Desktop oder in der Taskleiste immer die „Josta.exe“ im Ordner „Josta“ verwenden, nicht die Dateien im Ordner „Programm“."),
                Ueberschrift("„Der Computer wurde durch Windows geschützt“"),
                Absatz("Diese Meldung kann beim ersten Start erscheinen, weil Josta (noch) nicht digital signiert ist. Klicken Sie auf „Weitere Informationen“ und dann auf „Trotzdem ausführen“."),
                Ueberschrift("Was im Ordner „Josta“ liegt"),
                Zeile("Josta.exe", "Starter – öffnet immer die aktuelle Programmversion"),
                Zeile("Programm\\", "die Programmdateien je Version (bitte nicht verändern)"),
                Zeile("Daten\\", "Ihre Daten – siehe „Wo liegen meine Daten?“"),
                Ueberschrift("Ordner verschieben oder umbenennen"),
                Absatz("Das ist jederzeit möglich: vorher Josta schließen, danach die Verknüpfungen neu anlegen bzw. Josta neu an die Taskleiste anheften."),
            ])),

        new Hilfethema(Update,
            "Update auf eine neue Version", "\uE895", "Auf Knopfdruck – Ihre Daten bleiben, wo sie sind.",
            "update aktualisieren neue version herunterladen nach updates suchen offline ohne internet", Nummerieren(
            [
                Absatz("Ein Update ersetzt nur die Programmdateien. Ihre Daten bleiben im Ordner „Daten“ und werden vorher gesichert."),
                Ueberschrift("So geht’s"),
                Schritt("„Hilfe & Feedback“ öffnen und „Nach Updates suchen“ klicken. Josta fragt nur auf Knopfdruck nach – übertragen wird dabei nur die Programmversion."),
                Schritt("Gibt es eine neue Version, zeigt Josta, was neu ist – auch aus übersprungenen Versionen."),
                Schritt("„Jetzt aktualisieren“ lädt das Update und prüft es (Signatur des Herstellers, Prüfsumme)."),
                Schritt("„Jetzt neu starten“ – oder einfach weiterarbeiten, dann wird das Update beim nächsten Start installiert. Dabei sichert Josta zuerst Ihre Daten, dann startet die neue Version und passt die Daten an."),
                Punkt("Startet die neue Version nicht, kehrt Josta von selbst zur vorherigen Version zurück – mit den Daten von direkt vor dem Update."),
                Punkt("Versionen dürfen übersprungen werden."),
                Ueberschrift("Ohne Internet"),
                Schritt("Josta beenden."),
                Schritt("Das ZIP der neuen Version in einen eigenen Ordner entpacken."),
                Schritt("Daraus den Ordner „Programm\\<Version>“ in den Ordner „Programm“ Ihrer Installation kopieren."),
                Schritt("Die Datei „Programm\\stand.ini“ löschen."),
                Absatz("Beim nächsten Start öffnet Josta die neueste Version."),
            ])),

        new Hilfethema(Datensicherung,
            "Datensicherung", "\uE8F7", "Automatisch beim Beenden – am besten zusätzlich an einem zweiten Ort.",
            "sicherung backup sichern wiederherstellen zurücksichern usb-stick nas onedrive zweiter sicherungsort", Nummerieren(
            [
                Absatz("Josta sichert beim Beenden automatisch Datenbank, Archiv, Dokumente und Vorlagen – als ZIP-Datei im Ordner „Backups“ Ihres Datenordners. Ein- und ausschalten lässt sich das unter „Einstellungen“ > „Datensicherung“."),
                Ordner(Path.Combine(kontext.Datenordner, "Backups")),
                Ueberschrift("Zweiter Sicherungsort – dringend empfohlen"),
                Absatz("Eine Sicherung auf demselben PC hilft nicht, wenn die Festplatte ausfällt oder der PC gestohlen wird. Legen Sie unter „Einstellungen“ > „Datensicherung“ einen zweiten Sicherungsort fest – z. B. einen USB-Stick, ein NAS oder einen OneDrive-Ordner. Josta legt dort einen eigenen Unterordner „Josta-…“ für diesen Datenbestand an, kopiert jede Sicherung hinein und prüft die Kopie. So kommen sich mehrere Datenbestände am selben Ort nicht in die Quere."),
                Hinweis("Scheitert eine Sicherung oder die Kopie an den zweiten Ort – etwa weil der USB-Stick fehlt –, zeigt Josta oben eine Warnleiste mit „Erneut sichern“, bis es wieder klappt. Der Stand steht auch unter „Einstellungen“ > „Datensicherung“."),
                Ueberschrift("Welche Sicherungen Josta behält"),
                Absatz("Ältere Sicherungen löscht Josta bei jeder neuen Sicherung von selbst, am zweiten Ort nur im eigenen Unterordner: Es bleiben die 3 neuesten und je die letzte der vergangenen 7 Tage, 4 Wochen und 12 Monate – bei täglicher Sicherung gut 20 Dateien. Andere Dateien am zweiten Ort rührt Josta nicht an. Einzelne Sicherungen lassen sich unter „Einstellungen“ auch von Hand löschen."),
                Ueberschrift("Von Hand sichern und wiederherstellen"),
                Punkt("„Jetzt sichern“ unter „Einstellungen“ > „Datensicherung“ – etwa vor größeren Änderungen."),
                Punkt("„Wiederherstellen…“ neben einer Sicherung in der Liste – oder „Sicherung aus Datei wiederherstellen…“ für eine Sicherung vom zweiten Ort. Josta startet danach mit dem Stand der Sicherung neu."),
                Punkt("Der Stand vor der Wiederherstellung geht nicht verloren: Er bleibt im Datenordner unter „_vor-wiederherstellung_…“ erhalten."),
                Punkt("Ist eine Sicherung beschädigt, bleibt Ihr bisheriger Stand unverändert; die Sicherung wird als „…fehlgeschlagen“ beiseitegelegt. Eine unverschlüsselte Sicherung lässt sich auf Wunsch gleich wieder mit Ihrem jetzigen Passwort verschlüsseln."),
                Hinweis("Mit Passwortschutz bleiben auch die Sicherungen verschlüsselt. Wiederherstellen lässt sich eine Sicherung nur mit dem Passwort oder Wiederherstellungsschlüssel, der beim Sichern galt – bewahren Sie den Wiederherstellungsschlüssel gut auf."),
                Ueberschrift("Passwortschutz"),
                Absatz("Mit Passwortschutz verschlüsselt Josta die Datenbank, das Archiv (Rechnungen, Belege und Kontoauszüge – ohne lesbare Dateinamen), die Dateien zu Anliegen und im Belegeingang, das Logo und jede neue Sicherung."),
                Absatz("Nicht geschützt sind:"),
                ..Schutzumfang.NichtGeschuetzt.Select(Punkt),
                Punkt("Passwort ändern, Schlüssel erneuern und Verschlüsselung ausschalten gehen nur mit dem bisherigen Passwort oder dem Wiederherstellungsschlüssel. Ein neues Passwort braucht mindestens 10 Zeichen; sehr bekannte Passwörter lehnt Josta ab."),
                Punkt("„Schlüssel erneuern“ tauscht Datenschlüssel und Wiederherstellungsschlüssel und verschlüsselt beim Neustart alles neu – sinnvoll, wenn das alte Passwort bekannt geworden sein könnte. Ältere Sicherungen bleiben mit dem alten Passwort lesbar."),
                Punkt("„Josta sperren“ verlangt nach einer wählbaren Zeit ohne Eingabe das Passwort erneut."),
            ])),

        new Hilfethema(Daten,
            "Wo liegen meine Daten?", "\uE8B7", "Alles in einem Ordner – zum Sichern, Umziehen und Mitnehmen.",
            "datenordner speicherort pfad ordner umziehen anderer pc neuer rechner kopieren datenbank archiv", Nummerieren(
            [
                Absatz("Alle Daten liegen in einem Ordner. Bei Ihnen ist das:"),
                Ordner(kontext.Datenordner),
                Zeile("josta.db", "die Datenbank mit Kunden, Belegen, Zahlungen und Terminen"),
                Zeile("Archiv\\", "gestellte Rechnungen und Angebote, Mahnungen, Belege und Kontoauszüge (unveränderlich; mit Passwortschutz ohne lesbare Dateinamen)"),
                Zeile("Dokumente\\", "Dateien zu Kundenanliegen und Belegeingang"),
                Zeile("Backups\\", "die Sicherungen (siehe „Datensicherung“)"),
                Zeile("Vorlagen\\", "Ihr Logo"),
                Zeile("Temp\\", "Zwischendateien zum Öffnen und Versenden – wird beim Start und Beenden geleert"),
                Zeile("Logs\\", "Protokoll für die Fehlersuche"),
                Zeile("schluessel.json", "nur mit Passwortschutz: der verschlüsselte Schlüssel zu Ihren Daten"),
                Zeile("einstellungen.json", "Einstellungen dieses PCs, z. B. Darstellung und zweiter Sicherungsort"),
                Hinweis("Bitte im Datenordner nichts von Hand ändern, umbenennen oder löschen – vor allem nicht im Archiv. Mit „Archiv prüfen“ („Einstellungen“ > „GoBD-Prüfungen“) erkennt Josta jede veränderte oder fehlende Archivdatei."),
                Ueberschrift("Auf einen anderen PC umziehen"),
                Schritt("Josta beenden."),
                Schritt("Den ganzen Ordner „Josta“ samt „Daten“ auf den neuen PC kopieren, z. B. mit einem USB-Stick."),
                Schritt("Dort „Josta.exe“ starten."),
                Absatz("Oder Josta auf dem neuen PC frisch entpacken und beim ersten Start „Ordner mit vorhandenen Daten wählen…“ anklicken. Ohne Passwortschutz ist das E-Mail-Passwort (SMTP) an Ihr Windows-Konto gebunden – auf dem neuen PC geben Sie es unter „Einstellungen“ einfach neu ein."),
            ])),

        new Hilfethema(Datenschutz,
            "Datenschutz und Aufbewahrung", "\uE72E", "Auskunft und Löschantrag je Kunde, Löschen nach Ablauf der Aufbewahrungsfristen.",
            "datenschutz dsgvo auskunft löschen löschantrag sperren gesperrt aufbewahrung aufbewahrungsfrist frist 10 jahre 8 jahre 6 jahre fristenbereinigung kunde löschen", Nummerieren(
            [
                Absatz("Josta bewahrt Ihre Unterlagen so lange auf, wie das Steuerrecht es verlangt (§ 147 AO, § 14b UStG – auch für Kleinunternehmer):"),
                .. Aufbewahrung.RegelZeilen.Select(Punkt),
                Absatz("Jede Frist beginnt mit dem Ende des Kalenderjahres der letzten Eintragung (z. B. der letzten Zahlung oder Mahnung) und endet am 31. Dezember des letzten Fristjahres. Gehören Unterlagen zusammen (z. B. Angebot, Rechnung und Mahnung), gilt für alle die längste Frist. Danach dürfen und sollen sie gelöscht werden – Josta löscht aber nie von selbst, sondern zeigt Ihnen alles Fällige in der Fristenbereinigung an."),
                Ueberschrift("Auskunft und Löschantrag (beim Kunden)"),
                Punkt("„Datenauskunft…“ erstellt die Auskunft nach Art. 15 DSGVO als ZIP-Datei: PDF, alle Daten als JSON und Kopien der Belege."),
                Punkt("„Löschantrag umsetzen…“ zeigt vorher genau, was passiert: Kontaktdaten, Anliegen, Termine, Kundenhistorie und alles ohne Aufbewahrungspflicht werden sofort gelöscht. Rechnungen, die noch aufbewahrt werden müssen, bleiben gesperrt (Art. 18 DSGVO) – nur noch zur Aufbewahrung, ohne Änderungen."),
                Punkt("Muss nichts mehr aufbewahrt werden, wird der Kunde vollständig gelöscht. Bei offenen Rechnungen geht der Löschantrag noch nicht."),
                Ueberschrift("Fristenbereinigung (Einstellungen)"),
                Absatz("„Einstellungen“ > „Aufbewahrung und Löschung“ > „Fristenbereinigung…“ listet jede Unterlage mit abgelaufener Frist einzeln auf – Vorgänge, Leistungsnachweise, Fahrten, Bankumsätze und Kontoauszüge, mit Kunde, Datum, Betrag und Frist. Mit der Suche finden Sie einzelne Einträge. Entfernen Sie den Haken bei allem, was Sie noch brauchen: Gelöscht wird nur, was angehakt ist und Sie bestätigen; abgewählte Einträge erscheinen beim nächsten Mal wieder. Gesperrte Kunden verschwinden, sobald von ihnen nichts mehr aufzubewahren ist."),
                Absatz("Fristen laufen immer zum Jahreswechsel ab – dann erinnert die Übersicht einmal daran."),
                Hinweis("Läuft eine Außenprüfung, ein Einspruch oder ist ein Steuerbescheid vorläufig, verlängert sich die Aufbewahrung (§ 147 Abs. 3 Satz 5 AO). Dann bitte noch nicht bereinigen – im Zweifel die Steuerberatung fragen."),
                Absatz("Das Änderungsprotokoll behält zu gelöschten Daten nur einen Vermerk ohne Inhalt. Ältere Datensicherungen enthalten die Daten weiterhin, bis sie durch neue ersetzt werden (nach spätestens gut einem Jahr). Stellen Sie eine ältere Sicherung wieder her, führen Sie die Fristenbereinigung danach erneut aus."),
            ])),

        new Hilfethema(Lizenz,
            "Lizenz und Testzeitraum", "\uE8D7", "7 Tage testen, dann mit Lizenz weiterarbeiten – Ihre Daten bleiben immer lesbar.",
            "lizenz lizenzcode testzeitraum testen kaufen abo jahresabo nur lesen freischalten aktivieren abgelaufen kündigen folgecode verlängern verlängerung lizenzbedingungen digistore24 bestellen", Nummerieren(
            [
                Absatz("Josta können Sie 7 Tage lang uneingeschränkt testen. Zum Weiterarbeiten brauchen Sie danach eine Lizenz (Jahresabo). Der Testzeitraum gilt für die Installation: Ein weiterer Datenordner im selben Ordner „Josta“ beginnt keinen neuen."),
                Punkt("„Lizenz kaufen“ (im Hinweis oben im Fenster oder unter „Hilfe & Feedback“) öffnet die Bestellseite bei Digistore24. Die Lizenzbedingungen finden Sie unter „Hilfe & Feedback“ bei der Lizenz."),
                Ueberschrift("Lizenz eingeben"),
                Schritt("Den Lizenzcode finden Sie in Ihrer Bestellbestätigung. Er beginnt mit „JOSTA-“."),
                Schritt("„Hilfe & Feedback“ öffnen und „Lizenz eingeben…“ klicken – oder den Knopf im Hinweis oben im Fenster."),
                Schritt("Den Code einfügen und „Übernehmen“ klicken. Josta prüft ihn sofort, ohne Internet."),
                Punkt("Die Lizenz gehört zu Ihren Daten: Sie zieht mit einer Datensicherung oder dem ganzen Ordner „Josta“ auf einen neuen PC um. Josta zeigt den Namen, auf den sie ausgestellt ist, unter „Hilfe & Feedback“."),
                Ueberschrift("Jahresabo verlängern: Folgecode abrufen"),
                Absatz("Das Jahresabo verlängert sich automatisch, Digistore24 bucht am Ablauftag ab. Den neuen Lizenzcode holt Josta auf Knopfdruck:"),
                Schritt("Am Ablauftag erscheint oben im Fenster ein Hinweis. „Folgecode abrufen“ klicken – der Knopf steht auch unter „Hilfe & Feedback“ bei der Lizenz."),
                Schritt("Josta fragt beim Lizenzdienst nach dem verlängerten Code und trägt ihn sofort ein. Ist die Zahlung noch nicht da, sagt Josta das – dann einfach später noch einmal versuchen."),
                Punkt("Nur dafür verbindet sich Josta mit dem Internet, und nur, wenn Sie klicken. Übertragen werden der bisherige Lizenzcode und eine zufällige Kennung Ihres Datenbestands – keine Geschäftsdaten."),
                Punkt("Eine Lizenz gilt für Ihre eigenen Rechner. Folgecodes gibt es für höchstens 2 Datenbestände; derselbe Ordner „Josta“ auf einem anderen PC oder USB-Stick zählt dabei nicht neu. Brauchen Sie mehr, schreiben Sie uns über „Hilfe & Feedback“."),
                Ueberschrift("Ohne Lizenz: nur Lesen"),
                Absatz("Nach dem Testzeitraum oder wenn eine Lizenz abgelaufen ist, arbeitet Josta im Nur-Lesen-Modus. Ihre Daten bleiben vollständig erhalten:"),
                Punkt("Ansehen, Suchen und Drucken"),
                Punkt("Exportieren: EÜR, DATEV, Steuerpaket, Datenauskunft"),
                Punkt("Datensicherung und Wiederherstellung"),
                Punkt("Datenschutz: Löschantrag und Fristenbereinigung"),
                Absatz("Neues anlegen und Ändern geht wieder, sobald Sie einen gültigen Lizenzcode eingeben."),
                Ueberschrift("Wenn eine Lizenz abläuft"),
                Absatz("Läuft eine Lizenz ab – etwa nach Kündigung des Abos –, können Sie noch 14 Tage normal weiterarbeiten. Einen neuen Lizenzcode geben Sie genauso ein wie den ersten; bei einem verlängerten Abo genügt „Folgecode abrufen“."),
                Punkt("Sperrt der Hersteller einen Lizenzcode (zum Beispiel nach einer Rückbuchung), erfährt Josta das beim Suchen nach Updates. Der Code gilt dann nicht mehr – Ihre Daten bleiben lesbar und exportierbar."),
            ])),
    ];

    /// <summary>
    /// Builds the complete list through Alle and returns the first topic whose key equals the given
    /// string, or null when none matches; for example, "Update" with a capital letter finds
    /// nothing. Because Alle constructs every topic, each lookup also evaluates the context's data
    /// folder and both data-protection lists, even when the requested topic uses neither.
    /// </summary>
    public static Hilfethema? Finde(string schluessel, HilfeKontext kontext)
        => Alle(kontext).FirstOrDefault(t => t.Schluessel == schluessel);

    /// <summary>Laufende Schrittnummer; Erklärungen und Überschriften unterbrechen die Zählung.</summary>
    private static IReadOnlyList<HilfeBlock> Nummerieren(IEnumerable<HilfeBlock> bloecke)
    {
        // The output list keeps the input order. The input blocks are enumerated exactly once, so
        // a lazily evaluated sequence is consumed a single time.
        var liste = new List<HilfeBlock>();
        // Counter for the current run of steps. A value of 0 means no run is open, so the first
        // step of a run becomes 1 rather than 0.
        var nummer = 0;

        // Every input block yields exactly one output block at the same position. Headings,
        // paragraphs and other blocks therefore stay where the topic placed them, and only steps
        // are altered.
        foreach (var block in bloecke)
        {
            // Any block that is not a step resets the counter: not only headings and paragraphs,
            // but also bullets, rows, notes and folder lines. Traced on the update topic:
            // paragraph 0, heading 0, four steps numbered 1 to 4, two bullets that reset to 0, a
            // heading, then the offline steps start again at 1 through 4, and the closing
            // paragraph resets. In the licence topic, the steps under "Lizenz eingeben" count 1 to
            // 3, and the two renewal steps, which follow a paragraph, count 1 and 2.
            nummer = block.Art == HilfeBlockArt.Schritt ? nummer + 1 : 0;

            // A step is replaced by a copy with Nummer set through a with-expression, which leaves
            // the input block unchanged. All other blocks are added as they are, so their Nummer
            // is whatever they were built with.
            liste.Add(block.Art == HilfeBlockArt.Schritt ? block with { Nummer = nummer } : block);
        }

        // Returned as the read-only list the topic stores. An empty input gives an empty list.
        return liste;
    }

    /// <summary>
    /// Each factory fixes the block kind and passes the text through. The kind is what Nummerieren
    /// checks to decide whether a block is counted or resets the count.
    /// </summary>
    private static HilfeBlock Absatz(string text) => new(HilfeBlockArt.Absatz, text);
    private static HilfeBlock Ueberschrift(string text) => new(HilfeBlockArt.Ueberschrift, text);
    /// <summary>
    /// Only blocks made here ever receive a step number. The factory itself sets none, so a step
    /// shows its number only after its list has passed through Nummerieren.
    /// </summary>
    private static HilfeBlock Schritt(string text) => new(HilfeBlockArt.Schritt, text);
    /// <summary>
    /// Besides its literal uses, this serves as the method group in the Select calls that turn the
    /// data-protection lines into bullets. Each of those lines therefore also resets step
    /// numbering.
    /// </summary>
    private static HilfeBlock Punkt(string text) => new(HilfeBlockArt.Punkt, text);
    /// <summary>
    /// Builds a two-column row: the first string is a file or folder name and the second is its
    /// explanation. This is the only factory that passes two strings to the block.
    /// </summary>
    private static HilfeBlock Zeile(string name, string erklaerung) => new(HilfeBlockArt.Zeile, name, erklaerung);
    private static HilfeBlock Hinweis(string text) => new(HilfeBlockArt.Hinweis, text);
    /// <summary>
    /// Carries a path rather than prose. The data topic passes the context's data folder directly,
    /// and the backup topic passes it combined with "Backups" by Path.Combine, which inserts a
    /// directory separator when one is needed.
    /// </summary>
    private static HilfeBlock Ordner(string pfad) => new(HilfeBlockArt.Ordner, pfad);
}
