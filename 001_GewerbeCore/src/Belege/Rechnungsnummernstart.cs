/*
 * Turns the user's last invoice number into a numbering pattern, the year and counter reached, and
 * a preview of the next number. Ableiten validates the text, then either uses the year-aware split
 * from Nummernfolge or treats the last run of digits as the counter, which it replaces with a
 * placeholder of the same width. A trial Nummernkreis is then set up, and its preview becomes
 * Naechste. Standard supplies the default pattern starting at 1.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Nummernkreis für den Fall, dass der Nutzer von einem Programm umsteigt, aus dem schon Rechnungen
/// geschrieben wurden. Dann soll die erste Rechnung in Josta nicht bei „RE-…-0001" beginnen.
///
/// Der Nutzer gibt nur die Nummer seiner letzten Rechnung an – Josta leitet daraus ab, nach welchem
/// Muster weiter vergeben wird und welche Ziffern hochzählen.
/// </summary>
public sealed record Nummernstart(
    string Muster,
    bool JaehrlichNeu,
    int Jahr,
    int LetzteNummer,
    string Naechste)
{
    /// <summary>
    /// Enthält das Muster eine Jahresangabe.
    /// </summary>
    public bool MitJahr => Muster.Contains("{JJ", StringComparison.Ordinal);
}

public static partial class Rechnungsnummernstart
{
    /// <summary>
    /// § 14 Abs. 4 Satz 1 Nr. 4 UStG – Vergabe der Rechnungsnummer.
    /// </summary>
    public const string StandardMuster = "RE-{JJJJ}-{NNNN}";

    /// <summary>
    /// Die größte zulässige laufende Nummer.
    /// </summary>
    public const int HoechsteNummer = 999999999;

    /// <summary>
    /// Der Nummernkreis als Vorschlag – ohne dass der Nutzer etwas zuvor eintragen muss.
    /// </summary>
    public static Nummernstart Standard(DateOnly heute)
        => new(StandardMuster, true, 0, 0,
            Nummernkreis.Formatiere(StandardMuster, heute.Year, heute.Month, 1));

    /// <summary>
    /// Leitet aus der letzten Rechnungsnummer des Nutzers ab, wie es hier weitergeht.
    /// Wirft eine <see cref="GeschaeftsregelException"/>, wenn die Nummer nicht verwendbar ist.
    /// </summary>
    public static Nummernstart Ableiten(string letzteNummer, bool jaehrlichNeu, DateOnly heute)
    {
        // A null argument is treated like empty input, and surrounding spaces are removed before
        // any length check.
        var nummer = (letzteNummer ?? "").Trim();
        if (nummer.Length == 0)
            throw new GeschaeftsregelException("Bitte die Nummer Ihrer letzten Rechnung eingeben.");

        // Braces mark placeholders in a pattern, and the fallback branch copies the text around
        // the counter into the pattern unchanged.
        if (nummer.IndexOfAny(['{', '}']) >= 0)
            throw new GeschaeftsregelException("Bitte die Nummer ohne geschweifte Klammern eingeben – so, wie sie auf der Rechnung steht.");

        if (nummer.Length > 40)
            throw new GeschaeftsregelException("Die Nummer ist zu lang (höchstens 40 Zeichen).");

        string muster;
        int jahr, letzte;

        // The year-aware route is taken only when both calls return a value; otherwise the number
        // is handled as having no year.
        if (Nummernfolge.Zerlege(nummer) is { } zerlegt
            && Nummernfolge.LeiteMusterAb(nummer, heute) is { } mitJahr)
        {
            // Ein Jahr in der Zukunft kann nicht stimmen.
            if (zerlegt.Jahr > heute.Year)
                throw new GeschaeftsregelException($"Die Nummer enthält das Jahr {zerlegt.Jahr} – das liegt in der Zukunft. Bitte die Nummer prüfen.");

            (muster, jahr, letzte) = (mitJahr, zerlegt.Jahr, zerlegt.Nummer);
        }
        else
        {
            // Ohne erkanntes Jahr: die letzte Ziffernfolge ist der Zähler.
            var letztePosition = Ziffern().Matches(nummer).LastOrDefault()
                ?? throw new GeschaeftsregelException("Die Nummer enthält keine Ziffern – daraus kann Josta nicht weiterzählen.");

            // NumberStyles.None accepts digits only. A run too long for int, such as ten nines,
            // fails to parse and gets the same message as a counter of 0, as in "RE-000".
            if (!int.TryParse(letztePosition.Value, NumberStyles.None, CultureInfo.InvariantCulture, out letzte) || letzte < 1)
                throw new GeschaeftsregelException("Die laufende Nummer am Ende muss eine Zahl größer als 0 sein.");

            // Keeps the text before and after the counter. If "KD-0042/B" reaches this branch, the
            // pattern is "KD-{NNNN}/B" and the last number is 42, with the placeholder as wide as
            // the digit run.
            muster = nummer[..letztePosition.Index]
                   + "{" + new string('N', letztePosition.Length) + "}"
                   + nummer[(letztePosition.Index + letztePosition.Length)..];

            // Ohne Jahr im Muster gibt es keinen jährlichen Neubeginn.
            jahr = 0;
            // Overrides the caller's choice, because a pattern without a year has nothing to reset
            // on.
            jaehrlichNeu = false;
        }

        // Applies to both branches; in the fallback, 1000000000 parses as an int but is above the
        // limit.
        if (letzte > HoechsteNummer)
            throw new GeschaeftsregelException("Die laufende Nummer ist zu groß.");
        // Checked again because the placeholder is two characters longer than the digits it
        // replaces: a 39-character number ending in digits becomes a 41-character pattern.
        if (muster.Length > 40)
            throw new GeschaeftsregelException("Die Nummer ist zu lang (höchstens 40 Zeichen).");

        // The trial numbering range starts at counter 0 and is then set up with the derived
        // values; the result is read back from it rather than from the local variables.
        var probe = new Nummernkreis("Rechnung", "Rechnungen", muster, jaehrlichNeu, 0);
        probe.Einrichten(muster, probe.JaehrlichZuruecksetzen, jahr, letzte);

        return new Nummernstart(probe.Muster, probe.JaehrlichZuruecksetzen, jahr, letzte, probe.Vorschau(heute));
    }

    /// <summary>Die letzte vergebene Rechnungsnummer, nach dem Muster formatiert –
    /// null, wenn noch keine vergeben ist.</summary>
    public static string? LetzteNummer(string muster, int jahr, int letzteNummer, DateOnly heute)
        => letzteNummer <= 0 ? null : Nummernkreis.Formatiere(muster, jahr > 0 ? jahr : heute.Year, heute.Month, letzteNummer);

    /// <summary>
    /// [0-9] matches ASCII digits only, and the 1000 ms timeout limits matching time on unusual
    /// input.
    /// </summary>
    [GeneratedRegex("[0-9]+", RegexOptions.None, 1000)]
    private static partial Regex Ziffern();
}
