/*
 * Models a customer request whose editable fields are checked and copied in from an AnliegenDaten
 * record, and whose status can only move along a fixed transition table. The constructor assigns
 * the number, starts in Neu, runs the same checks as later edits and then raises a creation event.
 * Each real status change raises one more event. Closing stamps the closing day and drops the
 * follow-up date; reopening clears the closing day again.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Kundenanliegen;

/// <summary>
/// Die veränderlichen Felder eines Anliegen
/// </summary>
public sealed record AnliegenDaten( Guid KundeId, string Titel, string Beschreibung, Kanal Kanal, Prioritaet Prioritaet,
    DateOnly EingangAm, DateOnly? Wunschtermin, DateOnly? Wiedervorlage, string? Notiz );

/// <summary>Ein Kundenanliegen: ein Anruf, eine Mail oder ein Besuch des Kunden.</summary>
public sealed class Anliegen : Entitaet
{
    /// <summary>Firmenweit eindeutige Nummer, wird beim Anlegen vergeben.</summary>
    public string Nummer { get; private set; } = "";

    public string Titel { get; private set; } = "";
    public Prioritaet Prioritaet { get; private set; } = Prioritaet.Normal;

    private Anliegen() { }

    public Anliegen(string nummer, AnliegenDaten daten)
    {
        Nummer = nummer;
        Status = AnliegenStatus.Neu;
        // Setze must run before Melde because the event text reads Titel, Kanal and KundeId, which
        // stay unset until Setze has checked and copied them; invalid data throws here and no
        // event is raised.
        Setze(daten);
        Melde(new KundenEreignis(KundeId, EreignisTyp.AnliegenErstellt,
            $"Anliegen {Nummer}: {Titel} ({Text(Kanal)})", Beschreibung, "Anliegen", Id));
    }

    /// <summary>Der Kunde, um den es geht.</summary>
    public Guid KundeId { get; private set; }
    public string? Beschreibung { get; private set; }
    public Kanal Kanal { get; private set; }
    public AnliegenStatus Status { get; private set; }
    public DateOnly EingangAm { get; private set; }
    public DateOnly? Wunschtermin { get; private set; }

    /// <summary>Tag, an dem der Bearbeiter den Kunden erneut ansprechen will.</summary>
    public DateOnly? Wiedervorlage { get; private set; }

    /// <summary>Tag des Abschlusses (erledigt oder abgelehnt).</summary>
    public DateOnly? AbgeschlossenAm { get; private set; }
    public string? Notiz { get; private set; }

    /// <summary>Offene Anliegen sind die Arbeitsliste. Abgeschlossene bleiben als Historie stehen.</summary>
    public bool IstOffen => Status is AnliegenStatus.Neu or AnliegenStatus.InBearbeitung or AnliegenStatus.WartetAufKunde;

    /// <summary>
    /// No entry lists Neu as a target, so Neu is reached only through construction, and Erledigt or
    /// Abgelehnt can only be reopened to InBearbeitung. A status that is not a key makes the
    /// indexer in Folgestatus and SetzeStatus throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<AnliegenStatus, AnliegenStatus[]> Uebergaenge = new()
    {
        [AnliegenStatus.Neu] = [AnliegenStatus.InBearbeitung, AnliegenStatus.WartetAufKunde, AnliegenStatus.Erledigt, AnliegenStatus.Abgelehnt],
        [AnliegenStatus.InBearbeitung] = [AnliegenStatus.WartetAufKunde, AnliegenStatus.Erledigt, AnliegenStatus.Abgelehnt],
        [AnliegenStatus.WartetAufKunde] = [AnliegenStatus.InBearbeitung, AnliegenStatus.Erledigt, AnliegenStatus.Abgelehnt],
        [AnliegenStatus.Erledigt] = [AnliegenStatus.InBearbeitung],
        [AnliegenStatus.Abgelehnt] = [AnliegenStatus.InBearbeitung],
    };

    /// <summary>Die Status, auf die ein Anliegen im Status <paramref name="status"/> wechseln kann.</summary>
    public static IReadOnlyList<AnliegenStatus> Folgestatus(AnliegenStatus status) => Uebergaenge[status];

    /// <summary>Ändert die Angaben eines Anliegen.</summary>
    public void Setze(AnliegenDaten d)
    {
        // All checks run before the first assignment, so rejected data leaves the object
        // unchanged; Status and AbgeschlossenAm are never touched here and no event is raised.
        if (d.KundeId == Guid.Empty)
            throw new GeschaeftsregelException("Bitte einen Kunden wählen.");
        if (string.IsNullOrWhiteSpace(d.Titel))
            throw new GeschaeftsregelException("Bitte kurz beschreiben, worum es geht (Titel).");
        // The limit counts the trimmed title: a 210-character input with five spaces at each end
        // trims to 200 characters and passes.
        if (d.Titel.Trim().Length > 200)
            throw new GeschaeftsregelException("Der Titel ist zu lang (höchstens 200 Zeichen).");

        KundeId = d.KundeId;
        Titel = d.Titel.Trim();
        Beschreibung = string.IsNullOrWhiteSpace(d.Beschreibung) ? null : d.Beschreibung.Trim();
        Kanal = d.Kanal;
        Prioritaet = d.Prioritaet;
        EingangAm = d.EingangAm;
        Wunschtermin = d.Wunschtermin;
        Wiedervorlage = d.Wiedervorlage;
        Notiz = string.IsNullOrWhiteSpace(d.Notiz) ? null : d.Notiz.Trim();
    }

    /// <summary>Setzt den Status. Auf einen abgeschlossenen Status wird der Tag des Abschlusses gesetzt.</summary>
    public void SetzeStatus(AnliegenStatus neu, DateOnly heute)
    {
        // Setting the current status again does nothing: no check, no event, and AbgeschlossenAm
        // keeps its value.
        if (neu == Status)
            return;
        if (!Uebergaenge[Status].Contains(neu))
            throw new UngueltigerStatusuebergangException($"Ein Anliegen im Status „{Text(Status)}“ kann nicht auf „{Text(neu)}“ gesetzt werden.");

        Status = neu;
        // IstOffen already reflects the new status here, so Erledigt sets AbgeschlossenAm to heute
        // and clears Wiedervorlage, while Erledigt to InBearbeitung resets AbgeschlossenAm to
        // null.
        AbgeschlossenAm = IstOffen ? null : heute;
        if (!IstOffen)
            Wiedervorlage = null;
        Melde(new KundenEreignis(KundeId, EreignisTyp.AnliegenStatus,
            $"Anliegen {Nummer} „{Titel}“: {Text(neu)}", null, "Anliegen", Id));
    }

    public static string Text(AnliegenStatus s) => s switch
    {
        AnliegenStatus.Neu => "Neu",
        AnliegenStatus.InBearbeitung => "In Bearbeitung",
        AnliegenStatus.WartetAufKunde => "Wartet auf Kunde",
        AnliegenStatus.Erledigt => "Erledigt",
        AnliegenStatus.Abgelehnt => "Abgelehnt",
        _ => s.ToString(),
    };

    public static string Text(Kanal k) => k switch
    {
        Kanal.Telefon => "Telefon",
        Kanal.EMail => "E-Mail",
        Kanal.VorOrt => "vor Ort",
        Kanal.Website => "Website",
        _ => "Sonstiges",
    };

    /// <summary>
    /// Unknown values get a fixed label here, while Text(AnliegenStatus) falls back to the enum
    /// name; for Prioritaet the default branch also covers Normal itself.
    /// </summary>
    public static string Text(Prioritaet p) => p switch
    {
        Prioritaet.Niedrig => "Niedrig",
        Prioritaet.Hoch => "Hoch",
        Prioritaet.Dringend => "Dringend",
        _ => "Normal",
    };
}
