/*
 * Holds one signed proof of work and the data for printing it. The public constructor rejects a
 * proof with no work entries and rejects a signing time that has no signer's name. It turns blank
 * optional texts into null, stores the entry ids as JSON and raises a customer event.
 * VermerkeVersand raises a further event each time it is called. The print records carry only
 * ready-formatted strings, images and bytes, so the form can be drawn without loading the entity.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Kunden;
using System.Text.Json;

namespace Gewerbe.Core.Arbeit;

/// <summary>
/// Leistungsnachweis (Stundenzettel): die verdichtete Form der Leistung, die beim Kunden abgerechnet
/// und oft vor Ort unterschrieben wird.
/// </summary>
public sealed class Leistungsnachweis : Entitaet
{
    public string Nummer { get; private set; } = "";
    public Guid KundeId { get; private set; }

    /// <summary>Der Tag, der auf dem Nachweis steht.</summary>
    public DateOnly Datum { get; private set; }

    /// <summary>Von wann bis wann gearbeitet wurde.</summary>
    public DateOnly Von { get; private set; }
    public DateOnly Bis { get; private set; }

    /// <summary>
    /// Die Arbeitseinträge, aus denen der Nachweis besteht, als JSON der Id-Liste.
    /// </summary>
    public string EintraegeJson { get; private set; } = "[]";

    /// <summary>
    /// Deserialises EintraegeJson on every access and returns a new list each time; if the JSON is
    /// the literal null, an empty list comes back instead.
    /// </summary>
    public IReadOnlyList<Guid> Eintraege
        => JsonSerializer.Deserialize<List<Guid>>(EintraegeJson) ?? new List<Guid>();

    /// <summary>
    /// Die Summen, wie der Beleg sie druckt. Sie folgen aus den Einträgen, werden aber gespeichert.
    /// </summary>
    public decimal Stunden { get; private set; }
    public decimal Kilometer { get; private set; }
    public string? Bemerkung { get; private set; }

    /// <summary>Name der Person, die unterschrieben hat.</summary>
    public string? Unterzeichner { get; private set; }
    public string? Ort { get; private set; }

    /// <summary>Wann unterschrieben wurde. <c>null</c>, solange nicht unterschrieben ist.</summary>
    public DateTime? UnterschriebenAm { get; private set; }

    /// <summary>Mit Name und Zeitpunkt unterschrieben?</summary>
    public bool IstUnterschrieben => UnterschriebenAm is not null && Unterzeichner is not null;

    /// <summary>Wie viele Fotos zum Nachweis gehören.</summary>
    public int AnzahlFotos { get; private set; }

    private Leistungsnachweis()
    {
    }

    public Leistungsnachweis(string nummer, Guid kundeId, DateOnly datum,
        DateOnly von, DateOnly bis, IReadOnlyList<Guid> eintraege,
        decimal stunden, decimal kilometer, string? bemerkung,
        string? unterzeichner, string? ort, DateTime? unterschriebenAmUtc, int anzahlFotos)
    {
        // A signer without a signing time passes these checks, but a signing time without a
        // non-blank signer does not; nothing here compares Von with Bis or Stunden with the
        // entries.
        if (eintraege.Count == 0)
            throw new GeschaeftsregelException("Bitte mindestens einen Arbeitseintrag auswählen.");
        if (unterschriebenAmUtc is not null && string.IsNullOrWhiteSpace(unterzeichner))
            throw new GeschaeftsregelException("Bitte den Namen der Person angeben, die unterschreibt.");

        Nummer = nummer;
        KundeId = kundeId;
        Datum = datum;
        Von = von;
        Bis = bis;
        EintraegeJson = JsonSerializer.Serialize(eintraege);
        Stunden = stunden;
        Kilometer = kilometer;
        // Blank or whitespace-only texts become null and the rest are trimmed, so a non-null
        // Unterzeichner always holds a real name for the event below.
        Bemerkung = string.IsNullOrWhiteSpace(bemerkung) ? null : bemerkung.Trim();
        Unterzeichner = string.IsNullOrWhiteSpace(unterzeichner) ? null : unterzeichner.Trim();
        Ort = string.IsNullOrWhiteSpace(ort) ? null : ort.Trim();
        UnterschriebenAm = unterschriebenAmUtc;
        AnzahlFotos = anzahlFotos;

        // The title reads "unterschrieben von …" only when both a signer and a signing time are
        // set, otherwise "erstellt". The detail line joins formatted hours, the period from
        // Zeitraum and, only when anzahlFotos > 0, the photo count; with von == bis and no photos
        // it is just hours and one date.
        Melde(new KundenEreignis(kundeId, EreignisTyp.LeistungsnachweisErstellt,
            $"Leistungsnachweis {nummer}" + (Unterzeichner is not null && UnterschriebenAm.HasValue
                ? $" – unterschrieben von {Unterzeichner}" : " erstellt"),
            $"{Geld.FormatMenge(stunden)} h · "
            + Zeitraum(von, bis) + (anzahlFotos > 0 ? $" · {anzahlFotos} Foto(s)" : ""),
            "Leistungsnachweis", Id));
    }

    /// <summary>
    /// Each call adds one BelegVersendet event with no detail text; the route goes in brackets
    /// after the recipient.
    /// </summary>
    public void VermerkeVersand(string empfaenger, string weg)
        => Melde(new KundenEreignis(KundeId, EreignisTyp.BelegVersendet,
            $"Leistungsnachweis {Nummer} per E-Mail an {empfaenger} ({weg})",
            null, "Leistungsnachweis", Id));

    /// <summary>Ein einzelner Tag oder „von – bis", jeweils als Datum formatiert.</summary>
    public static string Zeitraum(DateOnly von, DateOnly bis)
        => von == bis ? Geld.FormatDatum(von) : $"{Geld.FormatDatum(von)} – {Geld.FormatDatum(bis)}";
}

/// <summary>
/// Was auf den Leistungsnachweis gedruckt wird: Summen, Zeilen, Unterschrift und Fotos.
/// </summary>
public sealed record LeistungsnachweisDruck
{
    public required Belege.Druck.AbsenderDaten Absender { get; init; }
    public byte[]? Logo { get; init; }

    /// <summary>Akzent der Kopfzeile.</summary>
    public string Akzentfarbe { get; init; } = Belege.Druck.BelegPalette.AkzentBlau;
    public required string Titel { get; init; }

    /// <summary>Empfänger, mehrzeilig.</summary>
    public required IReadOnlyList<string> Kunde { get; init; }

    public required IReadOnlyList<(string Name, string Wert)> Infozeilen { get; init; }
    public required IReadOnlyList<NachweisZeile> Zeilen { get; init; }

    /// <summary>Vorberechnet, damit der Druck ohne Entität auskommt.</summary>
    public required string SummeStunden { get; init; }
    public string? SummeKilometer { get; init; }
    public string? Bemerkung { get; init; }

    /// <summary>Bild der Unterschrift.</summary>
    public byte[]? Unterschrift { get; init; }
    public string? Unterzeichner { get; init; }
    public string? OrtUndDatum { get; init; }

    /// <summary>
    /// Defaults to an empty list, so callers without photos can leave it unset.
    /// </summary>
    public IReadOnlyList<NachweisFoto> Fotos { get; init; } = [];

    public required string Dateiname { get; init; }
}

/// <summary>
/// Every column is a preformatted string, so the printer does no number or date formatting of its
/// own.
/// </summary>
public sealed record NachweisZeile(
    string Datum, string Zeit,
    string Taetigkeit, string Beschreibung,
    string Stunden, string Kilometer);

public sealed record NachweisFoto(byte[] Bild, string Titel);
