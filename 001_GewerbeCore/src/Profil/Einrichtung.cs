/*
 * Turns a company profile into the state of the guided first setup. Stand walks the steps in order
 * and, for each step, keeps only those missing required details and format errors that SchrittVon
 * maps to it; SchrittVon is a fixed map from property name to step. The window only displays the
 * resulting titles, done flags and hints. SollAutomatischStarten opens the assistant by itself
 * only if it was not shown before, the file is not read-only, there are no customers or documents,
 * and HatAngaben finds every listed text field empty or whitespace. PflichtangabenVollstaendig
 * counts every missing detail, including those mapped to no step.
 */
namespace Gewerbe.Core.Profil;

/// <summary>Ein Schritt der Erstbefüllung mit dem, was der Assistent dafür zeigt.</summary>
public sealed record Schrittstand(
    Einrichtungsschritt Schritt,
    string Titel,
    bool Erledigt,
    string Hinweis);

/// <summary>Zwei Fragen, die im täglichen Gebrauch weh tun, wenn sie offen bleiben.</summary>
public sealed record Einrichtungslage(bool ZweiterSicherungsort, bool Passwortschutz);

/// <summary>
/// Die reine Regelschicht hinter dem geführten Start.
///
/// Entscheidungen, die vorher im Dialogfenster steckten und damit ohne Oberfläche unprüfbar waren:
/// Wann der Assistent von allein aufgehen darf, welche Angaben zu welchem Schritt gehören, und was
/// an einem Schritt noch nachgebessert werden muss. Das Fenster zeigt das Ergebnis nur noch.
/// </summary>
public static class Einrichtung
{
    /// <summary>Die Schritte in der Reihenfolge, in der sie durchgearbeitet werden.</summary>
    public static IReadOnlyList<Einrichtungsschritt> Schritte { get; } = Enum.GetValues<Einrichtungsschritt>();

    /// <summary>
    /// Any value without its own arm gets "Los geht’s", including values cast from undefined
    /// numbers.
    /// </summary>
    public static string Titel(Einrichtungsschritt schritt) => schritt switch
    {
        Einrichtungsschritt.UeberSie           => "Über Sie",
        Einrichtungsschritt.AnschriftSteuer    => "Anschrift & Steuer",
        Einrichtungsschritt.BezahltWerden      => "Bezahlt werden",
        Einrichtungsschritt.IhreRechnung       => "Ihre Rechnung",
        Einrichtungsschritt.SicherAufbewahren  => "Sicher aufbewahren",
        _                                      => "Los geht’s",
    };

    /// <summary>
    /// Wahr, wenn schon irgendwo ein Wert steht.
    /// Nur an Textfeldern gelesen; sonst müsste hier jedes neue Feld mit nachgepflegt werden.
    /// </summary>
    public static bool HatAngaben(Firmenprofil p) =>
        new[]
        {
            p.Firmenname, p.InhaberVorname, p.InhaberNachname, p.Gesellschafter, p.Geschaeftsfuehrer,
            p.Strasse, p.Plz, p.Ort, p.Telefon, p.Mobil, p.Email, p.Steuernummer, p.UstIdNr, p.Iban,
            p.LogoPfad ?? "",
        }.Any(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Darf der Assistent beim Start von allein aufgehen?
    ///
    /// Nur, wenn die Datei anlegbar ist (<paramref name="nurLesen"/> verneint) UND noch nichts drin ist
    /// UND er sich nicht schon einmal hat anbieten lassen. Einmal „später einrichten" muss immer gehen,
    /// sonst nervt er genau die Nutzer, die ihn kennen.
    /// </summary>
    public static bool SollAutomatischStarten(
        bool bereitsGezeigt, bool nurLesen,
        Firmenprofil profil, bool hatKunden, bool hatBelege) =>
        !bereitsGezeigt && !nurLesen && !hatKunden && !hatBelege && !HatAngaben(profil);

    /// <summary>Welchem Schritt ein Profilfeld gehört. null für Felder, die der Assistent nicht anbietet.</summary>
    public static Einrichtungsschritt? SchrittVon(string feld) => feld switch
    {
        nameof(Firmenprofil.Firmenname) or nameof(Firmenprofil.Rechtsform)
            or nameof(Firmenprofil.InhaberVorname) or nameof(Firmenprofil.InhaberNachname)
            or nameof(Firmenprofil.Gesellschafter) or nameof(Firmenprofil.Taetigkeit)
            or nameof(Firmenprofil.Taetigkeitsart) or nameof(Firmenprofil.Geschaeftsfuehrer)
            or nameof(Firmenprofil.Sitz) or nameof(Firmenprofil.Registergericht)
            or nameof(Firmenprofil.Registernummer) or nameof(Firmenprofil.IstKleinunternehmer)
            or nameof(Firmenprofil.StandardUstSatz)
            => Einrichtungsschritt.UeberSie,

        nameof(Firmenprofil.Strasse) or nameof(Firmenprofil.Plz) or nameof(Firmenprofil.Ort)
            or nameof(Firmenprofil.Land) or nameof(Firmenprofil.Telefon) or nameof(Firmenprofil.Mobil)
            or nameof(Firmenprofil.Email) or nameof(Firmenprofil.Website)
            or nameof(Firmenprofil.Steuernummer) or nameof(Firmenprofil.Finanzamt)
            or nameof(Firmenprofil.UstIdNr)
            => Einrichtungsschritt.AnschriftSteuer,

        nameof(Firmenprofil.Iban) or nameof(Firmenprofil.Bic) or nameof(Firmenprofil.Kontoinhaber)
            or nameof(Firmenprofil.Bankname) or nameof(Firmenprofil.StandardZahlungszielTage)
            => Einrichtungsschritt.BezahltWerden,

        nameof(Firmenprofil.LogoPfad) or nameof(Firmenprofil.Akzentfarbe)
            => Einrichtungsschritt.IhreRechnung,

        _ => null,
    };

    /// <summary>Fehlende Pflichtangaben, die dieser Schritt abfragt. Leere Liste = Schritt steht nicht offen.</summary>
    public static IReadOnlyList<Profilangabe> Fehlend(Firmenprofil p, Einrichtungsschritt schritt) =>
        p.FehlendePflichtangaben().Where(a => SchrittVon(a.Feld) == schritt).ToList();

    /// <summary>Formatfehler (IBAN, BIC, Steuer-/USt-IdNr.) dieses Schritts. Leere Liste = in Ordnung.</summary>
    public static IReadOnlyList<string> Formatfehler(Firmenprofil p, Einrichtungsschritt schritt) =>
        p.Pruefe().Where(f => SchrittVon(f.Key) == schritt).Select(f => f.Value).ToList();

    /// <summary>
    /// Builds one Schrittstand per entry of Schritte. Enum.GetValues orders these by underlying
    /// value, so a new enum member adds a row here with no further code.
    /// </summary>
    public static IReadOnlyList<Schrittstand> Stand(Firmenprofil p, Einrichtungslage lage) =>
        Schritte.Select(s => Stand(p, lage, s)).ToList();

    private static Schrittstand Stand(Firmenprofil p, Einrichtungslage lage, Einrichtungsschritt schritt)
    {
        var titel = Titel(schritt);
        // Format errors are gathered for every step. An error whose field name SchrittVon maps to
        // no step marks no step as faulty.
        var falsch = Formatfehler(p, schritt).Count > 0;

        switch (schritt)
        {
            case Einrichtungsschritt.UeberSie:
            case Einrichtungsschritt.AnschriftSteuer:
                // This counts only missing details mapped to this step. Missing fields outside the
                // assistant's map never reduce it.
                var fehlend = Fehlend(p, schritt).Count;
                // A format error outranks missing details in the hint. For example, no format
                // error with three missing details gives Erledigt false and "3 Angaben fehlen",
                // and one missing detail gives "1 Angabe fehlt".
                return new(schritt, titel, Erledigt: !falsch && fehlend == 0,
                    Hinweis: falsch ? "Eingabe prüfen"
                             : fehlend == 0 ? "vollständig"
                             : fehlend == 1 ? "1 Angabe fehlt" : $"{fehlend} Angaben fehlen");

            case Einrichtungsschritt.BezahltWerden:
                // Only the IBAN decides this step, so an empty BIC, account holder or bank name
                // still leaves it done. A whitespace-only IBAN counts as absent.
                var mitIban = !string.IsNullOrWhiteSpace(p.Iban);
                return new(schritt, titel, mitIban && !falsch,
                    Hinweis: falsch ? "Eingabe prüfen" : mitIban ? "IBAN eingetragen" : "IBAN fehlt (empfohlen)");

            case Einrichtungsschritt.IhreRechnung:
                var mitLogo = !string.IsNullOrWhiteSpace(p.LogoPfad);
                // The logo is called optional in the hint, yet a missing logo still leaves the
                // step not done.
                return new(schritt, titel, mitLogo && !falsch,
                    Hinweis: falsch ? "Eingabe prüfen" : mitLogo ? "mit Logo" : "noch kein Logo (optional)");

            case Einrichtungsschritt.SicherAufbewahren:
                // Only the second backup location decides the step; password protection just
                // extends the hint. For example, protection on but no second location gives
                // "zweiter Sicherungsort fehlt, Passwortschutz an".
                var mitSicherung = lage.ZweiterSicherungsort;
                var gesagt = mitSicherung ? "zweiter Sicherungsort eingerichtet" : "zweiter Sicherungsort fehlt";
                return new(schritt, titel, mitSicherung,
                    Hinweis: lage.Passwortschutz ? $"{gesagt}, Passwortschutz an" : gesagt);

            // Any other step is shown as not done with an empty hint, whatever the profile
            // contains.
            default:
                return new(schritt, titel, Erledigt: false, Hinweis: "");
        }
    }

    /// <summary>
    /// Wahr, wenn die Pflichtangaben für Rechnungen vollständig sind (§14 UStG).
    /// </summary>
    public static bool PflichtangabenVollstaendig(Firmenprofil p) => p.FehlendePflichtangaben().Count == 0;
}
