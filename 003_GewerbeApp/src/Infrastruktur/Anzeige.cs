/*
 * Maps domain enum values and flags to German display texts, StatusArt colour categories and glyph
 * strings, and exposes fixed label lists for selections. Status overloads return text and category
 * together, while Text, Art and Icon give one aspect each. Several methods fall back to the enum's
 * own name, a Neutral category or a default glyph for values they don't name. The lists for Kanal,
 * Prioritaet, Intervall and TerminArt are built once, when the class is first used, from every
 * enum value through labelling helpers of the core types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Termine;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Die deutschen Bezeichnungen für alles, was in der Datenbank Zahlen
/// oder Englisch ist, an einer Stelle.
/// </summary>
public static class Anzeige
{
    /// <summary>Text und Farbe eines Belegstatus.</summary>
    public static (string Text, StatusArt Art) Status(BelegTyp typ, BelegStatus status,
        bool ueberfaellig, bool abgelaufen, bool teilbezahlt)
    {
        // Only some statuses read the flags: abgelaufen matters only for Versendet, and
        // ueberfaellig and teilbezahlt only for Offen, where overdue wins. For example, Offen with
        // both flags true gives ("Überfällig", Fehler), and with only teilbezahlt it gives
        // ("Teilbezahlt", Warnung). Gestellt is labelled by the document type: "Storno" for a
        // Stornorechnung and "Nachlass" for a Gutschrift.
        return status switch
        {
            BelegStatus.Entwurf      => ("Entwurf", StatusArt.Neutral),
            BelegStatus.Versendet    => abgelaufen ? ("Abgelaufen", StatusArt.Neutral)
                                                   : ("Versendet", StatusArt.Info),
            BelegStatus.Angenommen   => ("Angenommen", StatusArt.Erfolg),
            BelegStatus.Abgelehnt    => ("Abgelehnt", StatusArt.Fehler),
            BelegStatus.Abgerechnet  => ("Abgerechnet", StatusArt.Erfolg),
            BelegStatus.Offen        => ueberfaellig ? ("Überfällig", StatusArt.Fehler)
                                      : teilbezahlt  ? ("Teilbezahlt", StatusArt.Warnung)
                                                     : ("Offen", StatusArt.Info),
            BelegStatus.Bezahlt      => ("Bezahlt", StatusArt.Erfolg),
            BelegStatus.Storniert    => ("Storniert", StatusArt.Neutral),
            BelegStatus.Gestellt     => typ switch
                {
                    BelegTyp.Stornorechnung => ("Storno", StatusArt.Neutral),
                    BelegTyp.Gutschrift  => ("Nachlass", StatusArt.Neutral),
                    _                    => (status.ToString(), StatusArt.Neutral),
                },
            BelegStatus.Bestaetigt   => ("Bestätigt", StatusArt.Info),
            BelegStatus.Aufgehoben => ("Aufgehoben", StatusArt.Neutral),
            _ => (status.ToString(), StatusArt.Neutral),
        };
    }

    /// <summary>
    /// Searches Zahlungsarten in order. When no pair matches, FirstOrDefault returns a default
    /// KeyValuePair whose Value is null, so the enum name is shown instead.
    /// </summary>
    public static string Text(Zahlungsart art) =>
        Zahlungsarten.FirstOrDefault(z => z.Key == art).Value ?? art.ToString();

    /// <summary>
    /// Jeder Eintrag in der Zeitleiste eines Kunden trägt ein Symbol.
    /// </summary>
    public static string Icon(EreignisTyp typ) => typ switch
    {
        EreignisTyp.KundeAngelegt            => "\uE77B",
        EreignisTyp.Notiz               => "\uE70B",
        EreignisTyp.Telefonat           => "\uE717",
        EreignisTyp.EMail               => "\uE715",
        EreignisTyp.Besuch              => "\uE787",
        EreignisTyp.AngebotVersendet             => "\uE8A5", // Dokument
        EreignisTyp.AngebotAngenommen   => "\uE8FB",
        EreignisTyp.AngebotAbgelehnt    => "\uE711",
        EreignisTyp.RechnungGestellt            => "\uE8C7",
        EreignisTyp.RechnungStorniert              => "\uE7A7",
        EreignisTyp.ZahlungEingegangen             => "\uE825",
        EreignisTyp.ZahlungEntfernt           => "\uE74D",
        EreignisTyp.AnliegenErstellt     => "\uEE56",
        EreignisTyp.RechnungUebernommen              => "\uE8B5",
        _                               => "\uE946",
    };

    /// <summary>
    /// Types not named here, such as Notiz or Telefonat, are Neutral. Mahnung gets Warnung here,
    /// while Icon has no case for it and gives it the fallback glyph.
    /// </summary>
    public static StatusArt Art(EreignisTyp typ) => typ switch
    {
        EreignisTyp.AngebotAngenommen or EreignisTyp.ZahlungEingegangen
                                => StatusArt.Erfolg,
        EreignisTyp.AngebotAbgelehnt or EreignisTyp.RechnungStorniert or EreignisTyp.ZahlungEntfernt
                                => StatusArt.Fehler,
        EreignisTyp.MahnungErstellt
                                => StatusArt.Warnung,
        EreignisTyp.AngebotVersendet or EreignisTyp.RechnungGestellt or EreignisTyp.AnliegenErstellt
        or EreignisTyp.RechnungUebernommen    => StatusArt.Info,
        _                        => StatusArt.Neutral,
    };

    /// <summary>
    /// A running entry shows "Läuft" before the status is looked at, even when it is already
    /// Abgerechnet. imEntwurf is checked only after the Abgerechnet and EntwurfIgnoriert cases, so
    /// any other status shows "Im Entwurf" in a draft and otherwise "Offen" as Warnung.
    /// </summary>
    public static (string Text, StatusArt Art) Status(ArbeitStatus status, bool laeuft, bool imEntwurf)
    {
        if (laeuft) return ("Läuft", StatusArt.Info);
        return status switch
        {
            ArbeitStatus.Abgerechnet   => ("Abgerechnet", StatusArt.Erfolg),
            ArbeitStatus.NichtAbrechenbar => ("Nicht abrechenbar", StatusArt.Neutral),
            _ when imEntwurf           => ("Im Entwurf", StatusArt.Info),
            _                          => ("Offen", StatusArt.Warnung),
        };
    }

    /// <summary>
    /// Any value other than the four named, not only Abgelehnt itself, is shown as "Abgelehnt".
    /// </summary>
    public static (string Text, StatusArt Art) Status(AnliegenStatus s) => s switch
    {
        AnliegenStatus.Neu              => ("Neu", StatusArt.Info),
        AnliegenStatus.InBearbeitung    => ("In Bearbeitung", StatusArt.Info),
        AnliegenStatus.WartetAufKunde   => ("Wartet auf Kunde", StatusArt.Warnung),
        AnliegenStatus.Erledigt         => ("Erledigt", StatusArt.Erfolg),
        _                               => ("Abgelehnt", StatusArt.Neutral),
    };

    /// <summary>
    /// sichererVorschlag is read only for statuses other than Zugeordnet and Ignoriert. There, true
    /// gives "Vorschlag" as Info and false gives "Offen" as Warnung.
    /// </summary>
    public static (string Text, StatusArt Art) Status(UmsatzStatus s, bool sichererVorschlag) => s switch
    {
        UmsatzStatus.Zugeordnet => ("Zugeordnet", StatusArt.Erfolg),
        UmsatzStatus.Ignoriert  => ("Ignoriert", StatusArt.Neutral),
        _ when sichererVorschlag => ("Vorschlag", StatusArt.Info),
        _                        => ("Offen", StatusArt.Warnung),
    };

    /// <summary>
    /// Art and Text for Dringlichkeit name the same three cases and share a catch-all, which Art
    /// marks Neutral and Text labels "Später", so a new case belongs in both.
    /// </summary>
    public static StatusArt Art(Dringlichkeit d) => d switch
    {
        Dringlichkeit.Ueberfaellig => StatusArt.Fehler,
        Dringlichkeit.Heute        => StatusArt.Warnung,
        Dringlichkeit.DieseWoche => StatusArt.Info,
        _                          => StatusArt.Neutral,
    };

    public static string Text(Dringlichkeit d) => d switch
    {
        Dringlichkeit.Ueberfaellig => "Überfällig",
        Dringlichkeit.Heute        => "Heute",
        Dringlichkeit.DieseWoche => "Nächste 7 Tage",
        _                          => "Später",
    };

    /// <summary>
    /// Deadline kinds not named here get the last, fallback glyph. Some glyph strings here also
    /// appear in Icon(EreignisTyp) for other event types.
    /// </summary>
    public static string Icon(FristArt a) => a switch
    {
        FristArt.Angebot => "\uE8C7",
        FristArt.Termin        => "\uE825",
        FristArt.Forderung    => "\uE7BF",
        FristArt.Mahnung      => "\uE8A5",
        FristArt.Anliegen    => "\uE787",
        FristArt.RechnungStellen => "\uE896",
        _                       => "\uE8D4",
    };

    // Statische Tabellen: im Raster liest das gebundene Feld sie bei jeder
    // Aktualisierung.
    public static IReadOnlyList<KeyValuePair<Zahlungsart, string>> Zahlungsarten { get; } =
    [
        new(Zahlungsart.Ueberweisung, "Überweisung"),
        new(Zahlungsart.Bar,          "Bar"),
        new(Zahlungsart.PayPal,       "PayPal"),
        new(Zahlungsart.Karte,        "Karte"),
        new(Zahlungsart.Lastschrift,  "Lastschrift"),
        new(Zahlungsart.Verrechnung,  "Verrechnung"),
        new(Zahlungsart.Sonstige,     "Sonstige"),
    ];

    /// <summary>
    /// List order is the order of the entries in a selection, with the enum value as key and the
    /// text as display label.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<ERechnungFormat, string>> RechnungsFormen { get; } =
    [
        new(ERechnungFormat.Standard, "Standard"),
        new(ERechnungFormat.NurPdf,   "Nur PDF"),
        new(ERechnungFormat.Zugferd,  "ZUGFeRD (PDF + XML)"),
        new(ERechnungFormat.XRechnung, "XRechnung (XML)"),
    ];

    public static IReadOnlyList<KeyValuePair<Kundentyp, string>> Kundentypen { get; } =
    [
        new(Kundentyp.Gewerblich,      "Geschäftskunde"),
        new(Kundentyp.Privat,          "Privatkunde"),
        new(Kundentyp.Oeffentlich, "Öffentlicher Auftraggeber"),
    ];

    /// <summary>
    /// Offers only four of the EreignisTyp values. The label "E-Mail" differs from the enum name
    /// Email.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<EreignisTyp, string>> ManuelleEintraege { get; } =
    [
        new(EreignisTyp.Notiz,    "Notiz"),
        new(EreignisTyp.Telefonat, "Telefonat"),
        new(EreignisTyp.EMail,     "E-Mail"),
        new(EreignisTyp.Besuch,    "Besuch / Termin"),
    ];

    /// <summary>
    /// Die Kanäle, in denen ein Anliegen ankommen kann.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<Kanal, string>> Kanaele { get; } =
        Enum.GetValues<Kanal>().Select(k => new KeyValuePair<Kanal, string>(k, Anliegen.Text(k))).ToList();

    /// <summary>
    /// Like Kanaele, this takes every enum value in the ascending numeric order Enum.GetValues
    /// returns, with labels from Anliegen.Text, so a new enum value appears here without edits.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<Prioritaet, string>> Prioritaeten { get; } =
        Enum.GetValues<Prioritaet>().Select(p => new KeyValuePair<Prioritaet, string>(p, Anliegen.Text(p))).ToList();

    /// <summary>
    /// Same scheme for Intervall, labelled through WiederkehrendeRechnung.Text.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<Intervall, string>> Intervalle { get; } =
        Enum.GetValues<Intervall>().Select(i => new KeyValuePair<Intervall, string>(i, WiederkehrendeRechnung.Text(i))).ToList();

    /// <summary>
    /// Same scheme for TerminArt, labelled through Termin.Bezeichnung.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<TerminArt, string>> TerminArten { get; } =
        Enum.GetValues<TerminArt>().Select(a => new KeyValuePair<TerminArt, string>(a, Termin.Bezeichnung(a))).ToList();
}
