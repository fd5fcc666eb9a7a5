/*
 * Keeps the current licence state in memory and reconciles it with one stored licence record,
 * leaving the rule decisions to Lizenzregeln and Lizenzsperren. Each public operation opens its
 * own short-lived context from the factory and loads or creates the record through StandAsync. It
 * reads the stored code through Lies, saves, and passes any new state to Setze, which updates
 * Lage, the write lock and the Geaendert event together. FolgecodeAbrufenAsync reads the record,
 * closes that context and then asks the fetcher. When the fetcher returns a new code, it goes
 * through EintragenAsync, so the same entry checks apply.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Gewerbe.Data.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data;
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Hält die aktuelle Lizenzlage und den Lizenzcode. Die Regeln sitzen in <see cref="Lizenzregeln"/> –
/// dieser Dienst bringt nur die Datenbank und die Uhr dazu.
/// </summary>
public sealed class LizenzService
{
    public const string GesperrtText = "Dieser Lizenzcode wurde vom Hersteller gesperrt (zum Beispiel nach einer Rückbuchung). Ihre Daten bleiben vollständig lesbar und exportierbar. Bei Fragen erreichen Sie uns über „Hilfe & Feedback“.";

    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly IUhr _uhr;
    private readonly Schreibschutz _schutz;
    /// <summary>
    /// Passed with _server to every Lizenzcode.Lese call, both in Lies and in EintragenAsync.
    /// </summary>
    private readonly IReadOnlyList<string> _schluessel;
    private readonly Testbeginnmarke? _marke;
    private readonly Lizenzabruf? _abruf;
    /// <summary>
    /// Falls back to an empty list, so Lese never receives null for the server keys.
    /// </summary>
    private readonly IReadOnlyList<string> _server;

    public LizenzService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr, Schreibschutz schutz, IReadOnlyList<string> schluessel, Testbeginnmarke? marke = null, IReadOnlyList<string>? serverSchluessel = null, Lizenzabruf? abruf = null)
    {
        _fabrik = fabrik;
        _uhr = uhr;
        _schutz = schutz;
        _schluessel = schluessel;
        _marke = marke;
        _abruf = abruf;
        _server = serverSchluessel ?? [];
        // Bis die Datenbank ausgelesen ist: ohne Lizenz, Testbeginn heute.
        Lage = Lizenzregeln.Ermittle(null, _uhr.Heute, _uhr.Heute);
    }

    /// <summary>Der Lizensierungsdienst läuft – vorher gibt es keinen Folgecode-Abruf.</summary>
    public bool KannAbrufen => _abruf != null;

    public Lizenzlage Lage { get; private set; }

    /// <summary>True, wenn der eingetragene Lizenzcode nicht gelesen werden konnte.</summary>
    public bool CodeUnlesbar { get; private set; }

    /// <summary>Wird ausgelöst, sobald sich die <see cref="Lage"/> geändert hat.</summary>
    public event Action? Geaendert;

    /// <summary>Liest den gespeicherten Stand, bewertet die Lizenz neu und meldet die Lage.</summary>
    public async Task<Lizenzlage> PruefenAsync(CancellationToken ct = default)
    {
        await using var db = await _fabrik.CreateDbContextAsync(ct);
        var stand = await StandAsync(db, ct);
        // Evaluation uses the date returned by stand.Sieh rather than the raw clock date.
        var heute = stand.Sieh(_uhr.Heute);
        var lizenz = Lies(stand.Code);
        // Only a stored code that fails to parse sets CodeUnlesbar; no code at all leaves it
        // false. Both cases evaluate as unlicensed because lizenz is null.
        CodeUnlesbar = stand.Code != null && lizenz == null;
        // A blocked code is treated like no code for evaluation but stays stored; only
        // SperrenUebernehmenAsync removes it.
        if (lizenz != null && Lizenzsperren.Sperrt(stand.Gesperrt, lizenz)) lizenz = null;

        // Saves even when nothing was entered, so a record newly created by StandAsync is written
        // on the first check.
        await db.SaveChangesAsync(ct);
        // The marker receives the trial start only after the save has succeeded.
        _marke?.Merke(stand.Testbeginn);
        return Setze(Lizenzregeln.Ermittle(lizenz, stand.Testbeginn, heute));
    }

    /// <summary>Trägt einen neuen Lizenzcode ein. Gesperrte, seit mehr als 14 Tagen abgelaufene oder kürzer
    /// gültige Codes als die laufende Lizenz werden abgelehnt.</summary>
    public async Task<Lizenzlage> EintragenAsync(string eingabe, CancellationToken ct = default)
    {
        // Parsing happens before any database access; an exception from Lese reaches the caller
        // with nothing loaded or saved.
        var neu = Lizenzcode.Lese(eingabe, _schluessel, _server);
        await using var db = await _fabrik.CreateDbContextAsync(ct);
        var stand = await StandAsync(db, ct);
        var heute = stand.Sieh(_uhr.Heute);
        var alt = Lies(stand.Code);

        if (Lizenzsperren.Sperrt(stand.Gesperrt, neu))
            throw new GeschaeftsregelException(GesperrtText);

        // Grace window of 14 days: a code valid until 31.01 is still accepted on 14.02 and
        // rejected from 15.02. Codes without GueltigBis skip this check.
        if (neu.GueltigBis is { } bis && heute > bis.AddDays(14))
            throw new GeschaeftsregelException($"Dieser Lizenzcode ist am {bis:dd.MM.yyyy} abgelaufen. Bitte geben Sie Ihren aktuellen Lizenzcode ein.");

        // Refused only when the old code ends later and still evaluates as licensed, so an expired
        // old code can be replaced by a shorter one. Ende maps unlimited to DateOnly.MaxValue: an
        // unlimited old licence blocks any dated new one, while two unlimited codes compare equal
        // and pass.
        if (alt != null && Ende(alt) > Ende(neu)
            && Lizenzregeln.Ermittle(alt, stand.Testbeginn, heute).Zustand == Lizenzzustand.Lizenziert)
        {
            var bisher = alt.GueltigBis is { } altBis ? $"bis {altBis:dd.MM.yyyy}" : "unbefristet";
            throw new GeschaeftsregelException("Ihre bisherige Lizenz gilt länger (" + bisher + ") als dieser Code – sie bleibt bestehen.");
        }

        // Stores the normalised input, not the raw text, and hands the old licence and the raw
        // clock date to the record.
        stand.Eintragen(Lizenzcode.Normalisiere(eingabe), neu, alt, _uhr.Heute);
        await db.SaveChangesAsync(ct);
        CodeUnlesbar = false;
        // Evaluates against stand.ZuletztGesehen as set by the record, not the heute computed
        // above.
        return Setze(Lizenzregeln.Ermittle(neu, stand.Testbeginn, stand.ZuletztGesehen));
    }

    /// <summary>Fragt beim Lizenzserver den Folgecode eines Abos ab und trägt ihn gegebenenfalls ein.</summary>
    public async Task<FolgecodeErgebnis> FolgecodeAbrufenAsync(CancellationToken ct = default)
    {
        // Callers can test KannAbrufen beforehand to avoid this exception.
        if (_abruf == null)
            throw new GeschaeftsregelException("Folgecodes lassen sich in dieser Version nicht abrufen.");

        Lizenz lizenz;
        string code;
        var datenbestand = default(string);
        // The context is disposed in its own block before the network call, so none is held while
        // waiting; EintragenAsync later opens a fresh one.
        await using (var db = await _fabrik.CreateDbContextAsync(ct))
        {
            var stand = await StandAsync(db, ct);
            // An unreadable stored code counts as missing here too and gets the same message.
            lizenz = Lies(stand.Code)
                ?? throw new GeschaeftsregelException("Es ist noch kein Lizenzcode eingetragen. Bitte geben Sie zuerst den Code aus Ihrer Bestellbestätigung ein.");
            // The raw stored string is sent to the server; it is non-null because Lies returned a
            // licence.
            code = stand.Code!;
            datenbestand = stand.Datenbestand;
        }

        if (lizenz.Art != Lizenzart.Jahreslizenz)
            throw new GeschaeftsregelException("Ihre Lizenz gehört nicht zu einem Abo – dazu gibt es keinen Folgecode.");

        var antwort = await _abruf.AbrufenAsync(code, datenbestand, ct);
        switch (antwort.Status)
        {
            // The new code goes through EintragenAsync with all its checks, so a blocked, expired
            // or shorter code throws instead of producing a result.
            case "neu" when antwort.Code != null:
                var lage = await EintragenAsync(antwort.Code, ct);
                return new FolgecodeErgebnis(true, $"Ihre Lizenz ist verlängert und gilt jetzt bis {lage.Lizenz?.GueltigBis:dd.MM.yyyy}.");

            // The when clauses are tried in order: a cancellation date wins over an open payment,
            // and a plain unchanged status falls through to the general message.
            case "unveraendert" when antwort.GekuendigtZum is { } zum:
                var gilt = lizenz.GueltigBis is { } bis ? $" Ihre Lizenz gilt bis {bis:dd.MM.yyyy}." : "";
                return new FolgecodeErgebnis(false, $"Ihr Abo ist zum {zum:dd.MM.yyyy} gekündigt – deshalb gibt es keinen Folgecode." + gilt);

            case "unveraendert" when antwort.ZahlungOffen:
                return new FolgecodeErgebnis(false, "Die letzte Zahlung für Ihr Abo ist noch offen. Sobald Digistore24 sie verbucht hat, können Sie den Folgecode abrufen.");

            case "unveraendert":
                return new FolgecodeErgebnis(false, $"Ihre Lizenz ist aktuell (gültig bis {lizenz.GueltigBis:dd.MM.yyyy}). Den Folgecode gibt es, "
                    + $"sobald die nächste Zahlung für Ihr Abo eingegangen ist – in der Regel am {lizenz.GueltigBis:dd.MM.yyyy}.");

            case "gesperrt":
                return new FolgecodeErgebnis(false, "Zu Ihrer Bestellung gibt es keine Folgecodes mehr, weil sie erstattet oder zurückgebucht wurde. Bei Fragen erreichen Sie uns über „Hilfe & Feedback“.");

            case "unbekannt":
                return new FolgecodeErgebnis(false, "Zu Ihrer Lizenz (Lizenznummer " + lizenz.Kennung + ") kennt der Lizenzserver kein Abo. Bitte schreiben Sie uns über „Hilfe & Feedback“.");

            case "grenze":
                return new FolgecodeErgebnis(false, "Ihr Lizenzcode wird schon mit 2 anderen "
                    + "Obtelix-Datenbeständen genutzt – mehr gehören nicht zu einer Lizenz. Sind Sie umgezogen oder haben Sie neu angefangen? Schreiben Sie uns über „Hilfe & Feedback“ mit Ihrer Lizenznummer "
                    + lizenz.Kennung + ", dann geben wir sie wieder frei.");

            // Any other status string, including null, gets this generic message.
            default:
                return new FolgecodeErgebnis(false, "Der Lizenzserver konnte Ihren Lizenzcode nicht prüfen. Bitte schreiben Sie uns über „Hilfe & Feedback“.");
        }
    }

    /// <summary>Übernimmt die vom Lizenzserver gemeldeten Sperren. Trifft eine davon den eingetragenen Code, wird er
    /// entfernt und die Lage neu gesetzt; das Ergebnis sagt, ob das geschah.</summary>
    public async Task<bool> SperrenUebernehmenAsync(
        IReadOnlyList<Lizenzsperre> sperren, CancellationToken ct = default)
    {
        // An empty list returns false without opening a database context.
        if (sperren.Count == 0) return false;
        await using var db = await _fabrik.CreateDbContextAsync(ct);
        var stand = await StandAsync(db, ct);
        // neu comes from the record itself; if it is false and the stored code is not hit, the
        // method returns without saving.
        var neu = stand.SperrenUebernehmen(sperren);

        var ich = Lies(stand.Code);
        // Checked after merging, so a block arriving in this same call already counts.
        var betroffen = ich != null && Lizenzsperren.Sperrt(stand.Gesperrt, ich);
        if (!neu && !betroffen) return false;
        if (betroffen) stand.CodeEntfernen();

        var heute = stand.Sieh(_uhr.Heute);
        await db.SaveChangesAsync(ct);
        // Only a removed code recalculates the state. New blocks that miss the stored code are
        // saved, but Lage stays as it was and the result is false.
        if (betroffen) Setze(Lizenzregeln.Ermittle(null, stand.Testbeginn, heute));
        return betroffen;
    }

    /// <summary>Letzter Gültigkeitstag; unbefristete Lizenzen gelten bis <see cref="DateOnly.MaxValue"/>.</summary>
    private static DateOnly Ende(Lizenz l) => l.GueltigBis ?? DateOnly.MaxValue;

    private async Task<Lizenzstand> StandAsync(GewerbeDbContext ctx, CancellationToken ct)
    {
        // The oldest record by ErstelltAm is used; any later records are ignored.
        var stand = await ctx.Lizenzstaende.OrderBy(s => s.ErstelltAm).FirstOrDefaultAsync(ct);
        if (stand != null) return stand;

        // Noch kein Stand gespeichert: neu anlegen, eine gemerkte Testbeginn-Marke wird übernommen.
        stand = new Lizenzstand(_uhr.Heute, _marke?.Lese());
        ctx.Lizenzstaende.Add(stand);
        return stand;   // beim ersten Speichern (EintragenAsync/PruefenAsync) wird sie mitgeschrieben
    }

    /// <summary>Liest einen gespeicherten Code; ein unlesbarer Code ergibt <c>null</c>.</summary>
    private Lizenz? Lies(string? code)
    {
        if (code == null) return null;
        // Only GeschaeftsregelException is turned into null; other exceptions from Lese still
        // propagate.
        try
        {
            return Lizenzcode.Lese(code, _schluessel, _server);
        }
        catch (GeschaeftsregelException)
        {
            return null;
        }
    }

    /// <summary>Übernimmt eine neue Lage, zieht die Schreibsperre nach und meldet die Änderung.</summary>
    private Lizenzlage Setze(Lizenzlage lage)
    {
        // Lage is set before the event fires, so handlers reading Lage already see the new state.
        Lage = lage;
        _schutz.Setze(lage);   // die Schreibsperre nach demselben Satz
        Geaendert?.Invoke();
        return lage;
    }

}

/// <summary>Ergebnis des Folgecode-Abrufs: eine fertig geprüfte Meldung für die Benutzeroberfläche.
/// <para><see cref="Verlaengert"/> = der Lizenzserver lieferte einen neuen Code, und er wurde eingetragen.</para></summary>
public sealed record FolgecodeErgebnis(bool Verlaengert, string Meldung);
