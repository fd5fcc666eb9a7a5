/*
 * Decides the output format of a document and which mandatory details block an e-invoice.
 * Entscheide is the entry point: it drops every non-invoice type to plain PDF, resolves the wanted
 * format through Gewuenscht, and collects gaps through FehlendeAngaben. It then either keeps the
 * format and reports each gap as an error, or falls back to plain PDF with one warning.
 * HinweisImPdf and Anzeige turn a format into text. Leer is the shared blank test, so null, empty
 * and whitespace-only values all count as missing.
 */
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Wann eine Rechnung als E-Rechnung (ZUGFeRD/XRechnung) zu stellen ist und welche
/// Pflichtangaben dafür fehlen.
/// </summary>
public static class ERechnungRegeln
{
    public const string BefreiungsgrundKleinunternehmer =
        "Kleinunternehmer gemäß § 19 UStG";

    /// <summary>Anzeigename eines Rechnungsformats.</summary>
    public static string Anzeige(ERechnungFormat format) => format switch
    {
        ERechnungFormat.Standard => "Standard",
        ERechnungFormat.NurPdf => "Nur PDF",
        ERechnungFormat.Zugferd => "ZUGFeRD (PDF mit XML)",
        ERechnungFormat.XRechnung => "XRechnung (XML)",
        _ => format.ToString()
    };

    /// <summary>
    /// Das für die Rechnungen an diesen Kunden gewünschte Format aus dem Kundendatensatz
    /// oder aus der Voreinstellung. Steht dort „Standard“, gilt diese.
    /// </summary>
    public static ERechnungFormat Gewuenscht(Kunde kunde, Firmenprofil profil) =>
        kunde.ERechnung == ERechnungFormat.Standard
            ? kunde.Typ switch
            {
                Kundentyp.Oeffentlich => ERechnungFormat.XRechnung,
                Kundentyp.Gewerblich when profil.ZugferdStandard => ERechnungFormat.Zugferd,
                _ => ERechnungFormat.NurPdf
            }
            : kunde.ERechnung;

    /// <summary>
    /// Prüft, ob für den Kunden eine E-Rechnung gestellt werden kann (reine Prüfung
    /// des Kunden- und Profildatensatzes gegen die jeweiligen Pflichtangaben).
    /// </summary>
    public static ERechnungEntscheidung Entscheide(
        Beleg beleg, Kunde kunde, Firmenprofil profil)
    {
        // Korrekturen sind Rechnungen: auch sie sind, wenn das so gewünscht ist, als
        // E-Rechnung auszugeben, die übrigen Belege nicht.
        bool istRechnung = beleg.Typ
            is BelegTyp.Rechnung or BelegTyp.Rechnungskorrektur;
        // Offers and other non-invoice types leave before the customer or profile is read, and
        // they carry no hints.
        if (!istRechnung)
            return new ERechnungEntscheidung(ERechnungFormat.NurPdf, Array.Empty<Pruefhinweis>());

        // Gewuenscht never yields Standard. For example, a Standard customer of type Gewerblich
        // with ZugferdStandard off resolves to NurPdf and returns here without any checks.
        var gewuenscht = Gewuenscht(kunde, profil);
        if (gewuenscht == ERechnungFormat.NurPdf)
            return new ERechnungEntscheidung(gewuenscht, Array.Empty<Pruefhinweis>());

        // An empty gap list means the wanted format stands as is.
        var luecken = FehlendeAngaben(beleg, kunde, profil, gewuenscht);
        if (luecken.Count == 0)
            return new ERechnungEntscheidung(gewuenscht, Array.Empty<Pruefhinweis>());

        // Only Zugferd or XRechnung can reach this point, so any format other than XRechnung is
        // labelled as ZUGFeRD.
        string format = gewuenscht == ERechnungFormat.XRechnung
            ? "XRechnung"
            : "E-Rechnung (ZUGFeRD)";
        // An explicitly chosen format, or XRechnung, is kept even when incomplete, and each gap
        // becomes its own error, such as "Für die XRechnung fehlt: Ihre IBAN (Profil)." Only a
        // ZUGFeRD that came from the profile default is downgraded.
        if (kunde.ERechnung != ERechnungFormat.Standard || gewuenscht == ERechnungFormat.XRechnung)
        {
            return new ERechnungEntscheidung(gewuenscht,
                luecken.Select(f => new Pruefhinweis(PruefSchwere.Fehler,
                    $"Für die {format} fehlt: {f}.")).ToList());
        }
        // The downgrade produces one warning that lists all gaps separated by commas.
        return new ERechnungEntscheidung(ERechnungFormat.NurPdf, new[] {
            new Pruefhinweis(PruefSchwere.Warnung,
                "Die Rechnung wird nur als PDF gestellt (ohne ZUGFeRD-Daten), weil "
                + string.Join(", ", luecken) + " fehlt.") });
    }

    /// <summary>
    /// Die fehlenden Pflichtangaben für die gewünschte E-Rechnung; leer, wenn vollständig.
    /// </summary>
    public static IReadOnlyList<string> FehlendeAngaben(Beleg beleg, Kunde kunde,
        Firmenprofil profil, ERechnungFormat format)
    {
        // Gaps are collected in checking order, which is also the order they appear in the
        // messages.
        var luecken = new List<string>();
        // Either a tax number or a VAT ID is enough, and this check applies to every format.
        if (Leer(profil.Steuernummer) && Leer(profil.UstIdNr))
            luecken.Add("Ihre Steuernummer oder USt-IdNr. (Profil)");
        if (Leer(beleg.Empfaenger.Zeile1))
            luecken.Add("der Name des Kunden");

        // XRechnung additionally needs contact details, both postal codes and towns, the
        // customer's e-mail and an IBAN. The Leitweg-ID is required only for public customers,
        // even though other customers can choose XRechnung explicitly.
        if (format == ERechnungFormat.XRechnung)
        {
            if (Leer(profil.Email))
                luecken.Add("Ihre E-Mail-Adresse (Profil)");
            if (Leer(profil.Telefon) && Leer(profil.Mobil))
                luecken.Add("Ihre Telefonnummer (Profil)");
            if (Leer(profil.Plz) || Leer(profil.Ort))
                luecken.Add("Ihre PLZ und Ihr Ort (Profil)");
            if (Leer(beleg.Empfaenger.Plz) || Leer(beleg.Empfaenger.Ort))
                luecken.Add("PLZ und Ort des Kunden");
            if (Leer(kunde.Email))
                luecken.Add("die E-Mail-Adresse des Kunden");
            if (Leer(profil.Iban))
                luecken.Add("Ihre IBAN (Profil)");
            if (kunde.Typ == Kundentyp.Oeffentlich && Leer(kunde.LeitwegId))
                luecken.Add("die Leitweg-ID des öffentlichen Auftraggebers (Kunde)");
        }
        return luecken;
    }

    /// <summary>
    /// Der Hinweis auf die E-Rechnung im PDF; null, wenn die Rechnung nur als PDF gestellt wird.
    /// </summary>
    public static string? HinweisImPdf(ERechnungFormat format) => format switch
    {
        ERechnungFormat.Zugferd =>
            "Diese Rechnung enthält eine E-Rechnung im Format ZUGFeRD (Profil EN 16931).",
        ERechnungFormat.XRechnung =>
            "Die maßgebliche Rechnung ist die beigefügte XRechnung (XML). "
            + "Dieses PDF dient nur der Ansicht.",
        _ => null
    };

    internal static bool Leer(string s) => string.IsNullOrWhiteSpace(s);
}

/// <summary>Ergebnis der E-Rechnungs-Entscheidung für einen Beleg.</summary>
public sealed record ERechnungEntscheidung(
    ERechnungFormat Format, IReadOnlyList<Pruefhinweis> Hinweise)
{
    /// <summary>Ob die Rechnung als E-Rechnung gestellt wird.</summary>
    public bool IstERechnung => Format is ERechnungFormat.Zugferd or ERechnungFormat.XRechnung;
}
