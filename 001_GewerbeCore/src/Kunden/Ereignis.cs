/*
 * Stores one entry of a customer's history. Manuell is the checked path for hand entries, while
 * the public constructor takes every field unchecked.
 */
using System;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Kunden;

/// <summary>Ein Eintrag in der Kundenhistorie. Nur Notizen, Telefonate, E-Mails und Besuche können von Hand erfasst werden.</summary>
public sealed class Ereignis : Entitaet
{
    public string Titel { get; private set; } = "";

    private Ereignis() { }

    public Ereignis(
        Guid kundeId,
        DateTime zeitpunktUtc,
        EreignisTyp typ,
        string titel,
        string? details,
        string? bezugTyp,
        Guid? bezugId,
        bool manuellErfasst)
    {
        KundeId = kundeId;
        // Stored as passed; the constructor does not convert the time to UTC.
        Zeitpunkt = zeitpunktUtc;
        Typ = typ;
        Titel = titel;
        Details = details;
        BezugTyp = bezugTyp;
        BezugId = bezugId;
        ManuellErfasst = manuellErfasst;
    }

    public static Ereignis Manuell(Guid kundeId, DateTime zeitpunktUtc, EreignisTyp typ, string titel, string? details)
    {
        // Every other type is refused here, though the constructor accepts them.
        if (typ is not (EreignisTyp.Notiz or EreignisTyp.Telefonat or EreignisTyp.EMail or EreignisTyp.Besuch))
            throw new GeschaeftsregelException("Manuell können nur Notizen, Telefonate, E-Mails und Besuche erfasst werden.");
        if (string.IsNullOrWhiteSpace(titel))
            throw new GeschaeftsregelException("Bitte einen Text für den Eintrag angeben.");

        // The title is trimmed but the details are kept as given. Hand entries never carry a
        // reference and are flagged as manual.
        return new Ereignis(kundeId, zeitpunktUtc, typ, titel.Trim(), details, null, null, true);
    }

    public Guid KundeId { get; private set; }
    public DateTime Zeitpunkt { get; private set; }
    public EreignisTyp Typ { get; private set; }
    public string? Details { get; private set; }
    public string? BezugTyp { get; private set; }
    public Guid? BezugId { get; private set; }
    public bool ManuellErfasst { get; private set; }
}
