/*
 * Turns the rule codes reported by an e-invoice check into German explanation sentences, using one
 * lookup in a static dictionary. Each key is a prefix constant joined to a suffix, so the family
 * prefix is written only once per rule family. A lookup matches only an exact, case-sensitive key,
 * because the dictionary uses the default string comparer: "BR-CO-13" finds its text, but
 * "br-co-13" does not. A code missing from the table yields null instead of an error, so callers
 * must be ready to show no text. In the shown code, the table is filled once, when the type is
 * initialized, and is never changed after that.
 */
using System.Collections.Generic;

namespace Gewerbe.Documents.Pruefung;

/// <summary>
/// Deutsche Erläuterungen der Regeln für gefundene Fehler.
/// </summary>
/// <remarks>
/// <para>
/// Die Prüf-Werkzeuge antworten in ihrer eigenen Fachsprache — „BR-CO-13"
/// sagt dem Fachmann mehr als ein langer Satz.
/// Für die deutsche Anzeige daneben gehört jedoch ein deutscher Satz: „Der
/// Gesamt-Nettobetrag stimmt rechnerisch nicht", nicht das Original aus der
/// EN-16931-Regelsammlung.
/// </para>
/// <para>
/// Bewusst ein einfaches Lexikon von Regelkennung zu deutschem Text.
/// </para>
/// </remarks>
public static class PruefTexte
{
    /// <summary>
    /// Prefix for every EN 16931 business rule key, including sub-families whose own marker follows
    /// it: "BR-" + "CO-13" gives "BR-CO-13", and "BR-" + "S-05" gives "BR-S-05". Being const, each
    /// joined key is a compile-time constant. So the dictionary initializer can use it even though
    /// the dictionary is declared further down than Deutsch.
    /// </summary>
    private const string BR = "BR-";
    /// <summary>
    /// Prefix for the PEPPOL extra rules, whose suffixes are three digits with leading zeros:
    /// "PEPPOL-EN16931-R" + "008" gives "PEPPOL-EN16931-R008". A reported code written without the
    /// zeros, such as "PEPPOL-EN16931-R8", finds no entry and yields null.
    /// </summary>
    private const string PEPPOL = "PEPPOL-EN16931-R";

    /// <summary>
    /// Deutsche Erläuterung zu einer Regelkennung; unbekannte Kennungen (etwa
    /// aus einer neueren Fassung der Regelsammlung) ergeben null.
    /// </summary>
    public static string? Deutsch(string code)
    {
        // GetValueOrDefault tries the key and, on a miss, returns default(string), which is null,
        // instead of throwing KeyNotFoundException. Deutsch("BR-CO-13") returns the sentence about
        // the net total BT-109, while Deutsch("BR-99") returns null. A null code still throws
        // ArgumentNullException, since Dictionary rejects null keys. The entries use index
        // initializers, so a key listed twice would keep its last text instead of failing at type
        // initialization.
        return Texte.GetValueOrDefault(code);
    }

    /// <summary>
    /// Regel → deutsche Erläuterung. Bei Umnummerierungen in einer neuen
    /// Regelfassung braucht es genau eine Zeile hier.
    /// </summary>
    private static readonly Dictionary<string, string> Texte = new()
    {
        // ------------------------------------------------ syntaktisch / Pflichtfelder

        [BR + "01"] = "Die Spezifikationskennung (BT-24) fehlt.",
        [BR + "02"] = "Die Rechnungsnummer (BT-1) fehlt.",
        [BR + "03"] = "Das Rechnungsdatum (BT-2) fehlt.",
        [BR + "04"] = "Der Code für die Rechnungsart (BT-3) fehlt.",
        [BR + "05"] = "Der Code für die Rechnungswährung (BT-5) fehlt.",
        [BR + "06"] = "Der Name des Verkäufers (BT-27) fehlt.",
        [BR + "07"] = "Der Name des Käufers (BT-44) fehlt.",
        [BR + "08"] = "Die Anschrift des Verkäufers (BG-5) fehlt.",
        [BR + "09"] = "Der Ländercode in der Anschrift des Verkäufers (BT-40) fehlt.",
        [BR + "10"] = "Die Anschrift des Käufers (BG-8) fehlt.",
        [BR + "11"] = "Der Ländercode in der Anschrift des Käufers (BT-55) fehlt.",
        [BR + "12"] = "Die Summe der Positionsnettobeträge (BT-106) fehlt.",
        [BR + "13"] = "Der Gesamtbetrag ohne Umsatzsteuer (BT-109) fehlt.",
        [BR + "14"] = "Der Gesamtbetrag mit Umsatzsteuer (BT-112) fehlt.",
        [BR + "15"] = "Der fällige Zahlbetrag (BT-115) fehlt.",
        [BR + "16"] = "Die Rechnung enthält keine Rechnungsposition (BG-25).",
        [BR + "21"] = "Eine Rechnungsposition hat keine Positionsnummer (BT-126).",
        [BR + "22"] = "Eine Rechnungsposition hat keine Menge (BT-129).",
        [BR + "23"] = "Eine Rechnungsposition hat keine Mengeneinheit (BT-130).",
        [BR + "24"] = "Eine Rechnungsposition hat keinen Nettobetrag (BT-131).",
        [BR + "25"] = "Eine Rechnungsposition hat keinen Artikelnamen (BT-153).",
        [BR + "26"] = "Eine Rechnungsposition hat keinen Nettopreis (BT-146).",
        [BR + "27"] = "Der Nettopreis eines Artikels (BT-146) darf nicht negativ sein.",
        [BR + "28"] = "Der Bruttopreis eines Artikels (BT-148) darf nicht negativ sein.",

        // ------------------------------------------------ arithmetisch (BR-CO-*)

        [BR + "CO-10"] = "Die Summe der Positionsnettobeträge (BT-106) stimmt nicht mit den Positionen überein.",
        [BR + "CO-11"] = "Die Summe der Abschläge auf Dokumentebene (BT-107) stimmt nicht.",
        [BR + "CO-12"] = "Die Summe der Zuschläge auf Dokumentebene (BT-108) stimmt nicht.",
        [BR + "CO-13"] = "Der Gesamtbetrag ohne Umsatzsteuer (BT-109) ist falsch berechnet " +
            "(Positionen − Abschläge + Zuschläge).",
        [BR + "CO-14"] = "Der Umsatzsteuer-Gesamtbetrag (BT-110) ist nicht die Summe der Steuerbeträge " +
            "je Steuerkategorie.",
        [BR + "CO-15"] = "Der Gesamtbetrag mit Umsatzsteuer (BT-112) ist nicht Nettobetrag plus " +
            "Umsatzsteuer.",
        [BR + "CO-16"] = "Der fällige Zahlbetrag (BT-115) ist falsch berechnet " +
            "(Gesamtbetrag − Vorauszahlungen + Rundung).",
        [BR + "CO-17"] = "Der Steuerbetrag einer Steuerkategorie (BT-117) ist nicht " +
            "Bemessungsgrundlage × Steuersatz.",
        [BR + "CO-18"] = "Die Aufschlüsselung der Umsatzsteuer (BG-23) fehlt.",
        [BR + "CO-25"] = "Bei einem positiven Zahlbetrag fehlen Fälligkeitsdatum (BT-9) " +
            "oder Zahlungsbedingungen (BT-20).",
        [BR + "CO-26"] = "Der Verkäufer ist nicht eindeutig gekennzeichnet: Es fehlen " +
            "Verkäuferkennung (BT-29), Registernummer (BT-30) und USt-IdNr. (BT-31).",

        // ------------------------------------------------ Steuerkategorien

        [BR + "S-01"] = "Positionen mit Normalsteuersatz (Kategorie „S“) erfordern eine passende " +
            "Umsatzsteuer-Aufschlüsselung.",
        [BR + "S-02"] = "Bei Normalsteuersatz fehlt die USt-IdNr. oder Steuernummer des Verkäufers " +
            "(BT-31/BT-32).",
        [BR + "S-05"] = "Bei Positionen mit Normalsteuersatz muss der Steuersatz (BT-152) größer " +
            "als 0 sein.",
        [BR + "S-08"] = "Die Bemessungsgrundlage je Steuersatz (BT-116) stimmt nicht mit den " +
            "Positionen überein.",
        [BR + "S-09"] = "Der Steuerbetrag je Steuersatz (BT-117) ist nicht Bemessungsgrundlage × " +
            "Steuersatz.",
        [BR + "E-01"] = "Steuerbefreite Positionen (Kategorie „E“) erfordern eine passende " +
            "Umsatzsteuer-Aufschlüsselung.",
        [BR + "E-08"] = "Die Bemessungsgrundlage der steuerbefreiten Umsätze (BT-116) stimmt nicht " +
            "mit den Positionen überein.",
        [BR + "E-10"] = "Bei steuerbefreiten Umsätzen (Kategorie „E“) fehlt der Befreiungsgrund " +
            "(BT-120 bzw. BT-121), z. B. § 19 UStG.",
        [BR + "CL-01"] = "Der Code für die Rechnungsart (BT-3) ist ungültig.",
        [BR + "CL-03"] = "Ein Währungscode ist ungültig.",
        [BR + "CL-04"] = "Der Code für die Rechnungswährung (BT-5) ist ungültig.",
        [BR + "CL-14"] = "Ein Ländercode ist ungültig.",
        [BR + "CL-16"] = "Der Code für die Zahlungsart (BT-81) ist ungültig.",
        [BR + "CL-17"] = "Ein Code für die Steuerkategorie ist ungültig.",
        [BR + "CL-18"] = "Ein Code für die Steuerkategorie ist ungültig.",
        [BR + "CL-21"] = "Die Kennung des Artikel-Schemas (BT-157) ist unbekannt.",
        [BR + "CL-23"] = "Eine Mengeneinheit (BT-130) ist kein gültiger Code der UN/ECE-Liste " +
            "(z. B. C62 für Stück, HUR für Stunde).",

        // ------------------------------------------------ PEPPOL-Zusatzregeln

        [PEPPOL + "008"] = "Die Rechnung enthält leere Elemente.",
        [PEPPOL + "040"] = "Ein Zu- oder Abschlagsbetrag ist nicht Basisbetrag × Prozentsatz.",
        [PEPPOL + "120"] = "Ein Positionsnettobetrag ist nicht Menge × Preis (± Zu- und Abschläge).",
        [PEPPOL + "121"] = "Die Basismenge eines Preises (BT-149) muss größer als 0 sein.",
    };
}
