/*
 * Keeps quotes, order confirmations, invoices, cancellation invoices and invoice corrections as
 * one aggregate whose positions, totals and payments change only through its methods. Most
 * changing methods first check type and status, and they raise customer history events through
 * Melde. Drafts are edited through SetzeKopf, SetzePositionen and WendeSteuermodusAn, and every
 * position change recalculates the cached totals. Festschreiben, or UebernahmeAbschliessen for
 * imported invoices, then stores the number, freezes the document and moves it out of Entwurf.
 * Follow-up documents are built as drafts from a finalised source and must be finalised by the
 * caller before VermerkeNachlass, MarkiereStorniert or AktualisiereQuellAngebot update the source.
 * Payments, granted reductions and the Offen/Bezahlt status are kept in step by
 * AktualisiereZahlstatus.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Aggregat-Root für Angebot und Rechnung. Nach dem Festschreiben ist der Beleg
/// unveränderlich (GoBD); Änderungen erfolgen über Storno oder Korrektur.
/// </summary>
public sealed class Beleg : Entitaet
{
    /// <summary>
    /// Owned positions; only SetzePositionen adds and removes them, and each keeps its own Id so
    /// that later edits can reuse it.
    /// </summary>
    private readonly List<BelegPosition> _positionen = new();
    /// <summary>
    /// Signed payments: positive amounts are receipts, negative ones refunds; they are added and
    /// removed only through ErfasseZahlung and EntferneZahlung, each followed by a status update.
    /// </summary>
    private readonly List<Zahlung> _zahlungen = new();

    public BelegTyp Typ { get; private set; }
    /// <summary>
    /// Entwurf while editable; after finalising, the values depend on Typ: Offen/Bezahlt/Storniert
    /// for invoices, Versendet/Angenommen/Abgelehnt/Abgerechnet for quotes,
    /// Bestaetigt/Aufgehoben/Abgerechnet for order confirmations, and Gestellt for cancellations
    /// and corrections.
    /// </summary>
    public BelegStatus Status { get; private set; }

    /// <summary>
    /// Null until the document is finalised; Anzeigenummer shows a placeholder in the meantime.
    /// </summary>
    public string? Nummer { get; private set; }
    public Guid KundeId { get; private set; }
    /// <summary>
    /// Taken from the customer by ErzeugeAnschrift when the document is created or the customer is
    /// changed, and passed on unchanged into corrections and cancellations.
    /// </summary>
    public Anschrift Empfaenger { get; private set; } = Anschrift.Leer;

    public DateOnly Belegdatum { get; private set; }
    /// <summary>
    /// LeistungVon and LeistungBis form the service period; LeistungBis is stored as null when it
    /// equals LeistungVon, so a single day is held as LeistungVon alone.
    /// </summary>
    public DateOnly? LeistungVon { get; private set; }
    public DateOnly? LeistungBis { get; private set; }
    /// <summary>
    /// Only invoices keep a due date and only quotes a validity date; SetzeKopf clears the other
    /// one.
    /// </summary>
    public DateOnly? FaelligAm { get; private set; }
    public DateOnly? GueltigBis { get; private set; }

    public string Betreff { get; private set; } = "";
    public string? KundenReferenz { get; private set; }
    public string Einleitung { get; private set; } = "";
    public string Schlusstext { get; private set; } = "";

    /// <summary>
    /// Decides whether positions are made tax-exempt (see WendeSteuermodusAn) and which notice
    /// Steuertexte.Hinweis supplies when the document is finalised.
    /// </summary>
    public bool IstKleinunternehmer { get; private set; }
    /// <summary>
    /// Set only when finalising, from IstKleinunternehmer.
    /// </summary>
    public string? Steuerhinweis { get; private set; }

    /// <summary>
    /// Cached totals, refreshed by BerechneSummen after every position change and again on
    /// finalising; corrections and cancellations carry negative totals because their quantities are
    /// negated.
    /// </summary>
    public decimal SummeNetto { get; private set; }
    public decimal SummeSteuer { get; private set; }
    public decimal SummeBrutto { get; private set; }

    /// <summary>
    /// Read-only views over the owned lists; changes go through the methods of this class.
    /// </summary>
    public IReadOnlyList<BelegPosition> Positionen => _positionen;
    public IReadOnlyList<Zahlung> Zahlungen => _zahlungen;

    /// <summary>
    /// Checked together with Status by PruefeBearbeitbar; both must show a draft for any edit to
    /// pass.
    /// </summary>
    public bool Festgeschrieben { get; private set; }
    public DateTime? FestgeschriebenAm { get; private set; }

    /// <summary>Verweis auf den Ausgangsbeleg (Angebot, Auftrag bzw. korrigierte oder stornierte Rechnung).</summary>
    public Guid? QuellBelegId { get; private set; }

    /// <summary>
    /// Distinguishes full, partial (Abschlag) and final (Schluss) invoices; only Schluss invoices
    /// may hold deduction positions.
    /// </summary>
    public Rechnungsart Rechnungsart { get; private set; }

    /// <summary>Laufende Nummer einer Abschlagsrechnung (nur bei Rechnungsart Abschlag).</summary>
    public int? Abschlagsnummer { get; private set; }

    /// <summary>Bei einer stornierten Rechnung der Verweis auf die Stornorechnung.</summary>
    public Guid? StorniertDurchId { get; private set; }

    /// <summary>
    /// Sender data handed in as JSON at finalising and stored as given.
    /// </summary>
    public string? AbsenderJson { get; private set; }

    /// <summary>Optionale Verknüpfung mit einem Anliegen.</summary>
    public Guid? AnliegenId { get; private set; }

    /// <summary>Format der elektronischen Rechnung (ZUGFeRD/XRechnung), sofern beim Festschreiben gewählt.</summary>
    public ERechnungFormat? ERechnung { get; private set; }

    /// <summary>
    /// Diese hier erfasste Rechnung stammt nicht aus Gewerbe, sondern wurde im bisherigen
    /// Abrechnungsprogramm gestellt und hier übernommen.
    /// Die Nummer stammt dann aus dem bisherigen Nummernkreis.
    /// </summary>
    public bool Uebernommen { get; private set; }

    /// <summary>
    /// Auf die Rechnung gewährter Preisnachlass (Rechnungskorrektur) in Bruttoeuro, ohne
    /// Berücksichtigung von Zahlungen – positiv, Summe der gewährten Preisnachlässe.
    /// </summary>
    public decimal Nachlass { get; private set; }

    /// <summary>
    /// Used by ErzeugeKorrekturEntwurf and ErzeugeStornoEntwurf, which fill their fields through
    /// object initialisers.
    /// </summary>
    private Beleg() { }

    /// <summary>
    /// Every new document starts as an editable draft for a customer; the factory methods add the
    /// defaults for each type.
    /// </summary>
    private Beleg(BelegTyp typ, Kunde kunde, DateOnly datum, bool kleinunternehmer)
    {
        Typ = typ;
        Status = BelegStatus.Entwurf;
        KundeId = kunde.Id;
        Empfaenger = kunde.ErzeugeAnschrift();
        Belegdatum = datum;
        IstKleinunternehmer = kleinunternehmer;
    }

    /// <summary>Neues Angebot mit den Vorgaben aus dem Firmenprofil.</summary>
    public static Beleg NeuesAngebot(Kunde kunde, Firmenprofil profil, DateOnly heute) => new(BelegTyp.Angebot, kunde, heute, profil.IstKleinunternehmer)
    {
        GueltigBis = heute.AddDays(Math.Max(1, profil.AngebotGueltigkeitTage)),
        Einleitung = profil.AngebotEinleitung,
        Schlusstext = profil.AngebotSchluss
    };

    /// <summary>
    /// Neue Auftragsbestätigung mit den Vorgaben aus dem Firmenprofil (bzw. den Standardtexten,
    /// falls kein Text hinterlegt ist).
    /// </summary>
    public static Beleg NeueAuftragsbestaetigung(Kunde kunde, Firmenprofil profil, DateOnly heute) =>
        new(BelegTyp.Auftragsbestaetigung, kunde, heute, profil.IstKleinunternehmer)
        {
            Einleitung = string.IsNullOrWhiteSpace(profil.AuftragEinleitung)
                ? "vielen Dank für Ihren Auftrag. Hiermit bestätige ich Ihnen die folgenden Leistungen:"
                : profil.AuftragEinleitung,
            Schlusstext = string.IsNullOrWhiteSpace(profil.AuftragSchluss)
                ? "Die Abrechnung erfolgt nach Ausführung der Leistungen bzw. wie vereinbart. Ich freue mich auf die Zusammenarbeit.\n\nMit freundlichen Grüßen"
                : profil.AuftragSchluss
        };

    /// <summary>
    /// The customer's payment term wins over the profile default, and a negative term is clamped to
    /// 0 so the due date is never before the document date; for example, 14 days from the 1st gives
    /// a due date of the 15th.
    /// </summary>
    public static Beleg NeueRechnung(Kunde kunde, Firmenprofil profil, DateOnly heute) => new(BelegTyp.Rechnung, kunde, heute, profil.IstKleinunternehmer)
    {
        FaelligAm = heute.AddDays(Math.Max(0, kunde.ZahlungszielTage ?? profil.StandardZahlungszielTage)),
        Einleitung = profil.RechnungEinleitung,
        Schlusstext = profil.RechnungSchluss
    };

    /// <summary>
    /// Rechnung, die im bisherigen Abrechnungsprogramm (<see cref="UebernahmeRechnung"/>)
    /// erstellt wurde, in Gewerbe nachgebildet. Der Bruttobetrag der Positionen muss dem der
    /// Original-Rechnung exakt entsprechen.
    /// </summary>
    public static Beleg UebernommeneRechnung(Kunde kunde, UebernahmeRechnung d)
    {
        // The import data is validated first, so nothing is built from invalid input.
        d.Pruefe();
        // Imported invoices start without intro or closing text, and a service end equal to the
        // start is dropped, as in SetzeKopf.
        var b = new Beleg(BelegTyp.Rechnung, kunde, d.Belegdatum, d.Kleinunternehmer)
        {
            LeistungVon = d.LeistungVon,
            LeistungBis = d.LeistungBis is { } bis && bis != d.LeistungVon ? bis : null,
            FaelligAm = d.FaelligAm,
            Betreff = d.Betreff.Trim(),
            Einleitung = "",
            Schlusstext = "",
            Uebernommen = true
        };
        // Every position is new (null Id); the text naming the old number and date is passed to
        // UebernahmeRechnung.Positionen, which builds the lines.
        b.SetzePositionen(UebernahmeRechnung.Positionen(d, "Leistungen gemäß Rechnung " + d.Nummer.Trim() + " vom " + Geld.FormatDatum(d.Belegdatum))
            .Select(p => ((Guid?)null, p)).ToList());
        // The recalculated gross must match the rounded original gross to the cent; for example,
        // an original of 119.00 that the positions reproduce as 118.99 is rejected rather than
        // stored with a different amount.
        if (b.SummeBrutto != Geld.Runden(d.Brutto))
            throw new GeschaeftsregelException($"Der Betrag {Geld.Format(d.Brutto)} lässt sich nicht exakt abbilden ({Geld.Format(b.SummeBrutto)}).");
        return b;
    }

    /// <summary>
    /// Schreibt eine übernommene Rechnung fest – mit der Nummer aus dem bisherigen
    /// Nummernkreis.
    /// </summary>
    public void UebernahmeAbschliessen(string nummer, DateTime jetztUtc, string? absenderJson)
    {
        // Only drafts created by UebernommeneRechnung take this path; Festschreiben also takes the
        // number from the caller but additionally requires at least one position.
        if (!Uebernommen) throw new GeschaeftsregelException("Nur übernommene Rechnungen werden so festgeschrieben.");
        if (Festgeschrieben || Status != BelegStatus.Entwurf)
            throw new UngueltigerStatusuebergangException($"Rechnung {Nummer} ist bereits festgeschrieben.");
        if (string.IsNullOrWhiteSpace(nummer)) throw new ArgumentException("Nummer fehlt.", nameof(nummer));
        // Totals are recalculated once more so that the frozen figures reflect the final
        // positions.
        BerechneSummen();
        // Here the service date falls back to the document date without the type condition that
        // Festschreiben applies.
        LeistungVon ??= Belegdatum;
        // The number from the old numbering is trimmed before storing; Festschreiben stores its
        // number as given.
        Nummer = nummer.Trim();
        Festgeschrieben = true;
        FestgeschriebenAm = jetztUtc;
        AbsenderJson = absenderJson;
        // Imported invoices are never marked as an e-invoice.
        ERechnung = null;
        Steuerhinweis = Steuertexte.Hinweis(IstKleinunternehmer);
        // The invoice goes straight to Offen, so payments, corrections and cancellation work as
        // for invoices created here.
        Status = BelegStatus.Offen;
        Melde(new KundenEreignis(KundeId, EreignisTyp.RechnungUebernommen,
            $"Rechnung {Nummer} übernommen ({Geld.Format(SummeBrutto)})", "Aus dem bisherigen Programm, Original-PDF archiviert", "Beleg", Id));
    }

    // ------------------------------------------------------------------
    // Bearbeiten (nur solange nicht festgeschrieben)
    // ------------------------------------------------------------------
    public void SetzeKunde(Kunde kunde)
    {
        // Drafts only; the recipient address is derived again from the new customer.
        PruefeBearbeitbar();
        KundeId = kunde.Id;
        Empfaenger = kunde.ErzeugeAnschrift();
    }

    public void SetzeKopf(BelegKopf kopf)
    {
        PruefeBearbeitbar();
        // The header is validated before anything is assigned, so a rejected header leaves the
        // draft unchanged; for example, a service period from the 10th to the 5th throws, while a
        // due date equal to the document date is accepted.
        if (kopf.LeistungVon is { } von && kopf.LeistungBis is { } bis && bis < von)
            throw new GeschaeftsregelException("Das Ende des Leistungszeitraums liegt vor dem Beginn.");
        if (kopf.FaelligAm is { } faellig && faellig < kopf.Belegdatum)
            throw new GeschaeftsregelException("Das Fälligkeitsdatum liegt vor dem Rechnungsdatum.");
        Belegdatum = kopf.Belegdatum;
        LeistungVon = kopf.LeistungVon;
        // A service end identical to the start is stored as null; for example, the 3rd to the 3rd
        // becomes a single service day.
        LeistungBis = kopf.LeistungBis is { } bisFolge && bisFolge != kopf.LeistungVon ? kopf.LeistungBis : null;
        // Fields that do not fit the type are cleared, whatever the header carried.
        FaelligAm = Typ == BelegTyp.Rechnung ? kopf.FaelligAm : null;
        GueltigBis = Typ == BelegTyp.Angebot ? kopf.GueltigBis : null;
        Betreff = kopf.Betreff.Trim();
        // A blank customer reference is stored as null; the other texts are trimmed.
        KundenReferenz = string.IsNullOrWhiteSpace(kopf.KundenReferenz) ? null : kopf.KundenReferenz.Trim();
        Einleitung = kopf.Einleitung.Trim();
        Schlusstext = kopf.Schlusstext.Trim();
    }

    /// <summary>
    /// Ersetzt die Positionsliste. Elemente mit bestehender Id werden wiederverwendet, neue
    /// angelegt, nicht mehr enthaltene entfernt. Die Abzüge einer Schlussrechnung entstehen
    /// allein beim Verrechnen (<see cref="SetzeAbzuege"/>).
    /// </summary>
    public void SetzePositionen(IReadOnlyList<(Guid? Id, PositionDaten Daten)> liste)
    {
        PruefeBearbeitbar();

        // Collects the Ids that survive this call; every position not in the set is removed below.
        var behalten = new HashSet<Guid>();
        for (var i = 0; i < liste.Count; i++)
        {
            var (id, daten) = liste[i];
            // An Id that matches no existing position, or a null Id, creates a new position
            // instead of failing.
            var position = id is { } gesucht ? _positionen.FirstOrDefault(p => p.Id == gesucht) : null;
            if (position != null)
            {
                // The list index decides the order: the first entry gets Reihenfolge 1, the second
                // 2, and so on; if an Id appears twice, the later entry overwrites the earlier
                // one's data and order.
                position.Uebernehme(i + 1, daten);
                behalten.Add(position.Id);
            }
            else
            {
                // New positions are tied to this document's Id.
                var neu = new BelegPosition(Id, i + 1, daten);
                _positionen.Add(neu);
                behalten.Add(neu.Id);
            }
        }

        // Abzüge von Abschlagsrechnungen sind nur in Schlussrechnungen zulässig.
        if (Rechnungsart != Rechnungsart.Schluss && liste.Any(e => e.Daten.AbzugVonBelegId != null))
            throw new GeschaeftsregelException("Abzüge von Abschlagsrechnungen gibt es nur in Schlussrechnungen.");

        // Removal happens after all updates, so a position that moved within the list keeps its Id
        // and object.
        _positionen.RemoveAll(p => !behalten.Contains(p.Id));
        // Sorting by the newly assigned order keeps Positionen in list order.
        _positionen.Sort((a, b) => a.Reihenfolge.CompareTo(b.Reihenfolge));

        // Totals are refreshed after every replacement, so the cached sums always follow the
        // positions.
        BerechneSummen();
    }

    /// <summary>
    /// Passt die Steuerbehandlung einer noch nicht festgeschriebenen Rechnung an die
    /// Kleinunternehmerregelung an: mit der Regelung werden alle Positionen steuerbefreit,
    /// ohne sie erhalten steuerbefreite Positionen den Regelsatz.
    /// </summary>
    public void WendeSteuermodusAn(bool kleinunternehmer, decimal standardSatz)
    {
        PruefeBearbeitbar();
        IstKleinunternehmer = kleinunternehmer;
        foreach (var p in _positionen)
        {
            // Under the small-business rule, every non-exempt line becomes category E at 0 %.
            // Without it, only E lines change, taking the supplied standard rate (for example 19);
            // lines of other categories are left as they are, and each position keeps its order.
            if (kleinunternehmer && p.UstKategorie != UstKategorie.E)
                p.Uebernehme(p.Reihenfolge, p.AlsDaten() with { UstKategorie = UstKategorie.E, UstSatz = 0m });
            else if (!kleinunternehmer && p.UstKategorie == UstKategorie.E)
                // Normalregelung: kaufmännische Standardbehandlung ist der Regelsteuersatz.
                p.Uebernehme(p.Reihenfolge, p.AlsDaten() with { UstKategorie = UstKategorie.S, UstSatz = standardSatz });
        }
        // Totals follow the changed rates.
        BerechneSummen();
    }

    // ------------------------------------------------------------------
    // Lebenszyklus
    // ------------------------------------------------------------------

    public string Bezeichnung => Typ switch
    {
        BelegTyp.Angebot => "Angebot",
        BelegTyp.Auftragsbestaetigung => "Auftragsbestätigung",
        BelegTyp.Rechnung => Rechnungsart switch
        {
            Rechnungsart.Abschlag => Abschlagsnummer is { } n ? $"{n}. Abschlagsrechnung" : "Abschlagsrechnung",
            Rechnungsart.Schluss => "Schlussrechnung",
            _ => "Rechnung"
        },
        BelegTyp.Stornorechnung => "Stornorechnung",
        BelegTyp.Rechnungskorrektur => "Rechnungskorrektur",
        _ => Typ.ToString()
    };

    /// <summary>Ein beauftragter, noch nicht abgerechneter Vorgang – klassische Auftragsverwaltung.</summary>
    public bool IstOffenerAuftrag =>
        Typ == BelegTyp.Angebot && Status is BelegStatus.Versendet or BelegStatus.Angenommen
        || Typ == BelegTyp.Auftragsbestaetigung && Status == BelegStatus.Bestaetigt;

    /// <summary>Positionen der Leistung ohne Abzugszeilen, nach Reihenfolge.</summary>
    public IEnumerable<BelegPosition> Leistungspositionen =>
        _positionen.Where(p => !p.IstAbzug).OrderBy(p => p.Reihenfolge);

    /// <summary>Die Belegnummer bzw. „Entwurf", solange noch keine Nummer vergeben ist.</summary>
    public string Anzeigenummer => Nummer ?? "Entwurf";

    // ------------------------------------------------------------------
    // Zahlungsverkehr
    // ------------------------------------------------------------------

    /// <summary>Summe der erfassten Zahlungen (Eingänge minus Erstattungen) in Bruttoeuro.</summary>
    public decimal Bezahlt => _zahlungen.Sum(z => z.Betrag);

    /// <summary>
    /// Geforderter Bruttobetrag – der (ggf. durch Rechnungskorrektur geminderte) Rechnungsbetrag.
    /// </summary>
    public decimal Forderung => SummeBrutto - Nachlass;

    /// <summary>
    /// Noch ausstehender Bruttobetrag (Forderung abzüglich Zahlungen) einer gestellten, nicht
    /// stornierten Rechnung, sonst 0.
    /// </summary>
    public decimal OffenerBetrag => Typ == BelegTyp.Rechnung && Status is BelegStatus.Offen or BelegStatus.Bezahlt
        ? Forderung - Bezahlt
        : 0m;

    /// <summary>Gestellte Rechnung ohne Ausgleich am Fälligkeitstag überschritten.</summary>
    public bool IstUeberfaellig(DateOnly heute) =>
        Typ == BelegTyp.Rechnung && Status == BelegStatus.Offen && FaelligAm is { } faellig && faellig < heute;

    /// <summary>Angebot, dessen Gültigkeitsdatum überschritten ist.</summary>
    public bool IstAbgelaufen(DateOnly heute) =>
        Typ == BelegTyp.Angebot && Status == BelegStatus.Versendet && GueltigBis is { } gueltig && gueltig < heute;

    /// <summary>Zustellung an einen Kunden vermerken (Chronik) – der Beleg selbst bleibt im Status.</summary>
    public void VermerkeVersand(string empfaenger, string weg)
    {
        // Dispatch is recorded only as a history event; the status stays as it is.
        if (!Festgeschrieben)
            throw new GeschaeftsregelException("Bitte den Beleg zuerst stellen bzw. fertigstellen – Entwürfe werden nicht versendet.");
        Melde(new KundenEreignis(KundeId, EreignisTyp.BelegVersendet,
            $"{Bezeichnung} {Nummer} per E-Mail an {empfaenger} ({weg})", null, "Beleg", Id));
    }

    public void VerknuepfeAnliegen(Guid? anliegenId)
    {
        // Linking is allowed only on drafts.
        PruefeBearbeitbar();
        AnliegenId = anliegenId;
    }

    public void Festschreiben(string nummer, DateTime jetztUtc, string absenderJson, ERechnungFormat? eRechnung = null)
    {
        // Both flags are checked, so a document that has left Entwurf by any path cannot be
        // finalised again.
        if (Festgeschrieben || Status != BelegStatus.Entwurf)
            throw new UngueltigerStatusuebergangException($"{Bezeichnung} {Nummer} ist bereits festgeschrieben.");
        // An empty document is rejected before anything is changed.
        if (_positionen.Count == 0) throw new GeschaeftsregelException("Der Beleg enthält keine Positionen.");
        if (string.IsNullOrWhiteSpace(nummer)) throw new ArgumentException("Nummer fehlt.", nameof(nummer));

        // Totals are recalculated so that the frozen amounts match the positions at this moment.
        BerechneSummen();

        // Rechnungen, Auftragsbestätigungen und Rechnungskorrekturen (außer Abschlagsrechnungen)
        // erhalten ein Leistungsdatum; ohne Angabe gilt das Belegdatum.
        var pflichtLeistungsdatum = Typ is BelegTyp.Rechnung or BelegTyp.Auftragsbestaetigung or BelegTyp.Rechnungskorrektur
                                   && Rechnungsart != Rechnungsart.Abschlag;
        // Example: an invoice dated the 12th without a service date gets LeistungVon on the 12th,
        // while a partial invoice or a quote stays without one.
        if (pflichtLeistungsdatum && LeistungVon is null) LeistungVon = Belegdatum;

        Nummer = nummer;
        Festgeschrieben = true;
        FestgeschriebenAm = jetztUtc;
        AbsenderJson = absenderJson;
        // Any value other than ZUGFeRD or XRechnung, including null, stores no e-invoice format.
        ERechnung = eRechnung is ERechnungFormat.Zugferd or ERechnungFormat.XRechnung ? eRechnung : null;
        Steuerhinweis = Steuertexte.Hinweis(IstKleinunternehmer);
        // Cancellation invoices and corrections fall through the default arm to Gestellt.
        Status = Typ switch
        {
            BelegTyp.Angebot => BelegStatus.Versendet,
            BelegTyp.Auftragsbestaetigung => BelegStatus.Bestaetigt,
            BelegTyp.Rechnung => BelegStatus.Offen,
            _ => BelegStatus.Gestellt
        };

        // Only quotes, order confirmations and invoices report an event here; cancellations and
        // corrections are reported through MarkiereStorniert and VermerkeNachlass on the original
        // invoice.
        if (Typ == BelegTyp.Angebot)
            Melde(new KundenEreignis(KundeId, EreignisTyp.AngebotVersendet, $"Angebot {Nummer} erstellt ({Geld.Format(SummeBrutto)})", Betreff, "Beleg", Id));
        else if (Typ == BelegTyp.Auftragsbestaetigung)
            Melde(new KundenEreignis(KundeId, EreignisTyp.AuftragBestaetigt, $"Auftragsbestätigung {Nummer} erstellt ({Geld.Format(SummeBrutto)})", Betreff, "Beleg", Id));
        else if (Typ == BelegTyp.Rechnung)
            Melde(new KundenEreignis(KundeId, EreignisTyp.RechnungGestellt, $"{Bezeichnung} {Nummer} gestellt ({Geld.Format(SummeBrutto)})", Betreff, "Beleg", Id));
    }

    // ------------------------------------------------------------------
    // Abschlags- und Schlussrechnungen einer Auftragsbestätigung
    // ------------------------------------------------------------------

    public void SetzeAbschlagsnummer(int nummer)
    {
        PruefeBearbeitbar();
        // Only partial invoices carry a running number, and it starts at 1.
        if (Rechnungsart != Rechnungsart.Abschlag)
            throw new GeschaeftsregelException("Nur Abschlagsrechnungen haben eine Abschlagsnummer.");
        if (nummer < 1) throw new ArgumentOutOfRangeException(nameof(nummer));
        Abschlagsnummer = nummer;
    }

    /// <summary>Macht aus einem Rechnungsentwurf zu einem Auftrag eine Schlussrechnung.</summary>
    public void InSchlussrechnungUmwandeln()
    {
        PruefeBearbeitbar();
        // Requires a full invoice draft created from a quote or order (QuellBelegId set);
        // afterwards SetzeAbzuege can add deductions.
        if (Typ != BelegTyp.Rechnung || Rechnungsart != Rechnungsart.Voll || QuellBelegId is null)
            throw new GeschaeftsregelException("Nur Rechnungsentwürfe zu einem Auftrag können zur Schlussrechnung werden.");
        Rechnungsart = Rechnungsart.Schluss;
    }

    public void AuftragAufheben()
    {
        // Only Bestaetigt orders can be cancelled; an Abgerechnet order must first have its
        // billing withdrawn through AbrechnungZuruecknehmen.
        if (Typ != BelegTyp.Auftragsbestaetigung || Status != BelegStatus.Bestaetigt)
            throw new UngueltigerStatusuebergangException("Nur bestätigte, noch nicht abgerechnete Aufträge können aufgehoben werden.");
        Status = BelegStatus.Aufgehoben;
        Melde(new KundenEreignis(KundeId, EreignisTyp.AuftragAufgehoben, $"Auftrag {Nummer} aufgehoben", null, "Beleg", Id));
    }

    public void AufhebungZuruecknehmen()
    {
        if (Typ != BelegTyp.Auftragsbestaetigung || Status != BelegStatus.Aufgehoben)
            throw new UngueltigerStatusuebergangException("Der Auftrag ist nicht aufgehoben.");
        // The order returns to Bestaetigt, and the history entry reuses the AuftragBestaetigt
        // event type.
        Status = BelegStatus.Bestaetigt;
        Melde(new KundenEreignis(KundeId, EreignisTyp.AuftragBestaetigt, $"Auftrag {Nummer} wieder aufgenommen", null, "Beleg", Id));
    }

    /// <summary>Angebot ohne Auftragsbestätigung als angenommen vermerken.</summary>
    public void AlsAngenommenMarkieren()
    {
        // A quote can move between Angenommen and Abgelehnt in either direction, and both states
        // can also be reached from Versendet; Abgerechnet quotes are excluded.
        if (Typ != BelegTyp.Angebot || Status is not (BelegStatus.Versendet or BelegStatus.Abgelehnt))
            throw new UngueltigerStatusuebergangException("Nur fertiggestellte Angebote können als angenommen markiert werden.");
        Status = BelegStatus.Angenommen;
        Melde(new KundenEreignis(KundeId, EreignisTyp.AngebotAngenommen, $"Angebot {Nummer} angenommen", null, "Beleg", Id));
    }

    public void AlsAbgelehntMarkieren()
    {
        if (Typ != BelegTyp.Angebot || Status is not (BelegStatus.Versendet or BelegStatus.Angenommen))
            throw new UngueltigerStatusuebergangException("Nur fertiggestellte, noch nicht abgerechnete Angebote können abgelehnt werden.");
        Status = BelegStatus.Abgelehnt;
        Melde(new KundenEreignis(KundeId, EreignisTyp.AngebotAbgelehnt, $"Angebot {Nummer} abgelehnt", null, "Beleg", Id));
    }

    /// <summary>Quelle vollständig abgerechnet (Schlussrechnung bzw. volle Rechnung gestellt).</summary>
    internal void AlsAbgerechnetMarkieren()
    {
        // Other types or states are left unchanged without error, so a repeated call has no
        // further effect.
        if (Typ == BelegTyp.Angebot && Status is BelegStatus.Versendet or BelegStatus.Angenommen)
            Status = BelegStatus.Abgerechnet;
        else if (Typ == BelegTyp.Auftragsbestaetigung && Status == BelegStatus.Bestaetigt)
            Status = BelegStatus.Abgerechnet;
    }

    internal void AbrechnungZuruecknehmen()
    {
        // A billed quote always returns to Angenommen, even if it was only Versendet before
        // billing.
        if (Typ == BelegTyp.Angebot && Status == BelegStatus.Abgerechnet) Status = BelegStatus.Angenommen;
        else if (Typ == BelegTyp.Auftragsbestaetigung && Status == BelegStatus.Abgerechnet) Status = BelegStatus.Bestaetigt;
    }

    /// <summary>
    /// Vermerkt die vollständige Abrechnung eines Angebots bzw. Auftrags oder nimmt sie zurück.
    /// </summary>
    public static void AktualisiereQuellAngebot(Beleg auftrag, bool abgerechnet)
    {
        // Public entry point for the two internal transitions; the argument can be a quote or an
        // order confirmation.
        if (abgerechnet) auftrag.AlsAbgerechnetMarkieren();
        else auftrag.AbrechnungZuruecknehmen();
    }

    // ------------------------------------------------------------------
    // Zahlungsverkehr
    // ------------------------------------------------------------------

    /// <summary>
    /// Erfasst einen Eingang (positiver Betrag) bzw. eine Erstattung (negativer Betrag) und
    /// bucht den Zahlstatus nach. Volle Tilgung setzt die Rechnung auf „Bezahlt".
    /// </summary>
    public Zahlung ErfasseZahlung(DateOnly datum, decimal betrag, Zahlungsart art, string? notiz)
    {
        if (Typ != BelegTyp.Rechnung)
            throw new GeschaeftsregelException("Zahlungen können nur zu Rechnungen erfasst werden.");
        // Storniert is accepted so that refunds can still be recorded after a cancellation; drafts
        // are refused.
        if (Status is not (BelegStatus.Offen or BelegStatus.Bezahlt or BelegStatus.Storniert))
            throw new GeschaeftsregelException("Bitte stellen Sie die Rechnung zuerst, bevor Sie Zahlungen erfassen.");
        // The check uses the rounded value (0.004 counts as zero), while the payment is created
        // with the amount as passed.
        if (Geld.Runden(betrag) == 0m)
            throw new GeschaeftsregelException("Der Betrag darf nicht 0 sein.");

        var zahlung = new Zahlung(Id, datum, betrag, art, notiz);
        _zahlungen.Add(zahlung);
        // The status is updated before the event is reported.
        AktualisiereZahlstatus();
        // The sign decides between receipt and refund wording, and a refund amount is shown as
        // positive.
        Melde(new KundenEreignis(KundeId, EreignisTyp.ZahlungEingegangen,
            zahlung.Betrag > 0
                ? $"Zahlung {Geld.Format(zahlung.Betrag)} zu {Nummer} eingegangen"
                : $"Erstattung {Geld.Format(-zahlung.Betrag)} zu {Nummer}",
            zahlung.Notiz, "Beleg", Id));
        return zahlung;
    }

    /// <summary>Entfernt eine erfasste Zahlung (z. B. Fehleingabe) und bucht den Zahlstatus nach.</summary>
    public void EntferneZahlung(Guid zahlungId)
    {
        // There is no status check here; AktualisiereZahlstatus changes only Offen or Bezahlt
        // invoices, so removing a payment can move a Bezahlt invoice back to Offen.
        var zahlung = _zahlungen.FirstOrDefault(z => z.Id == zahlungId)
            ?? throw new GeschaeftsregelException("Die Zahlung wurde nicht gefunden.");
        _zahlungen.Remove(zahlung);
        AktualisiereZahlstatus();
        Melde(new KundenEreignis(KundeId, EreignisTyp.ZahlungEntfernt,
            $"Zahlung {Geld.Format(zahlung.Betrag)} vom {Geld.FormatDatum(zahlung.Datum)} zu {Nummer} entfernt",
            null, "Beleg", Id));
    }

    // ------------------------------------------------------------------
    // Rechnungskorrektur und Storno
    // ------------------------------------------------------------------

    /// <summary>
    /// Vorlage einer Rechnungskorrektur, die einer gestellten Rechnung nachträglich einen
    /// Preisnachlass (Bruttobetrag, positiv) gewährt – mit Berichtigungshinweis auf die
    /// Ursprüngliche. Die Positionen tragen den Preisnachlass mit negativer Menge, der
    /// Bruttobetrag wird entsprechend der Steuerzusammensetzung der Rechnung aufgeteilt.
    /// Das Festschreiben entscheidet der Aufrufer.
    /// </summary>
    public Beleg ErzeugeKorrekturEntwurf(DateOnly heute, decimal betrag, string grund)
    {
        // Only Offen invoices qualify; a Bezahlt invoice has no open amount left to reduce.
        if (Typ != BelegTyp.Rechnung || Status != BelegStatus.Offen)
            throw new UngueltigerStatusuebergangException("Einen Preisnachlass gibt es nur auf gestellte, noch nicht vollständig bezahlte Rechnungen.");
        if (string.IsNullOrWhiteSpace(grund))
            throw new GeschaeftsregelException("Bitte den Grund für den Preisnachlass angeben (z. B. „Minderung wegen verspäteter Lieferung“).");
        // Rounding before the checks makes the limits apply to the amount actually granted.
        betrag = Geld.Runden(betrag);
        if (betrag <= 0) throw new GeschaeftsregelException("Der Preisnachlass muss größer als 0 sein.");
        // Example: a claim of 226.00 with 100.00 paid leaves 126.00 open, so a reduction of 126.01
        // is refused.
        if (betrag > OffenerBetrag)
            throw new GeschaeftsregelException($"Der Preisnachlass darf höchstens den offenen Betrag von {Geld.Format(OffenerBetrag)} erreichen.");
        // A reduction of the whole claim must go through cancellation; this can only trigger when
        // net payments are zero or negative, since otherwise the open amount is below the claim.
        if (betrag == Forderung) throw new GeschaeftsregelException("Für den vollen Rechnungsbetrag bitte die Rechnung stornieren.");

        // The correction copies recipient, tax mode, service period and reference from the invoice
        // and points back to it through QuellBelegId, which VermerkeNachlass and
        // ErzeugeStornoEntwurf later check.
        var korrektur = new Beleg
        {
            Typ = BelegTyp.Rechnungskorrektur,
            Status = BelegStatus.Entwurf,
            KundeId = KundeId,
            Empfaenger = Empfaenger,
            Belegdatum = heute,
            IstKleinunternehmer = IstKleinunternehmer,
            QuellBelegId = Id,
            LeistungVon = LeistungVon,
            LeistungBis = LeistungBis,
            KundenReferenz = KundenReferenz,
            Betreff = "Rechnungskorrektur zur Rechnung " + Nummer + " vom " + Geld.FormatDatum(Belegdatum),
            Einleitung = $"zu meiner Rechnung {Nummer} vom {Geld.FormatDatum(Belegdatum)} gewähre ich Ihnen einen Preisnachlass von {Geld.Format(betrag)}. Grund: {grund.Trim()}"
        };

        // Aufteilung wie die Rechnung selbst: je Steuersatz ein Bruttoanteil, Netto daraus
        // zurückgerechnet.
        var steuerSaetze = BelegSummenBerechnung.Berechne(_positionen).SteuerZeilen
            .Where(z => z.Basis + z.Steuer != 0m).ToList();
        var positionen = new List<(Guid?, PositionDaten)>();
        decimal verteilt = 0m;
        for (var i = 0; i < steuerSaetze.Count; i++)
        {
            var z = steuerSaetze[i];
            // Gross shares follow each rate's share of the invoice gross, and the last rate takes
            // the remainder so that no cent is lost; for example, 119.00 at 19 % plus 107.00 at 7
            // % (226.00) with a reduction of 50.00 gives round(50 × 119 / 226) = 26.33 first and
            // 50.00 − 26.33 = 23.67 last, in the order the tax lines arrive.
            var anteilBrutto = i == steuerSaetze.Count - 1 ? betrag - verteilt : Geld.Runden(betrag * (z.Basis + z.Steuer) / SummeBrutto);
            verteilt += anteilBrutto;
            // The net unit price is derived back from the gross share (26.33 / 1.19 = 22.13 and
            // 23.67 / 1.07 = 22.12); at 0 % the share is used directly.
            var einzelpreis = z.Satz == 0m ? anteilBrutto : Geld.Runden(anteilBrutto / (1m + z.Satz / 100m));
            // The rate appears in the label only when the reduction spans more than one rate.
            var bezeichnung = "Preisnachlass zur Rechnung " + Nummer + " vom " + Geld.FormatDatum(Belegdatum)
                              + (steuerSaetze.Count > 1 ? " (" + Geld.FormatProzent(z.Satz) + " USt)" : "");
            // Quantity −1 makes the correction's total negative, which VermerkeNachlass requires.
            positionen.Add((null, new PositionDaten(bezeichnung, grund.Trim(), -1m, "Pauschal", einzelpreis, 0m, z.Satz, z.Kategorie)));
        }
        korrektur.SetzePositionen(positionen);
        // Uses the correction's recalculated total rather than the requested amount; for example,
        // 226.00 open plus −50.00 gives 176.00.
        korrektur.Schlusstext = $"Der noch offene Betrag der Rechnung {Nummer} verringert sich damit auf {Geld.Format(OffenerBetrag + korrektur.SummeBrutto)}.\n\nMit freundlichen Grüßen";
        return korrektur;
    }

    /// <summary>Vermerkt einen festgeschriebenen Preisnachlass (aus der Rechnungskorrektur) und bucht den Zahlstatus nach.</summary>
    public void VermerkeNachlass(Beleg korrektur)
    {
        // Called after the correction has been finalised; the invoice must still be Offen.
        if (Typ != BelegTyp.Rechnung || Status != BelegStatus.Offen)
            throw new UngueltigerStatusuebergangException("Einen Preisnachlass gibt es nur auf gestellte, noch nicht vollständig bezahlte Rechnungen.");
        // SummeBrutto must be negative, that is, the correction must lower the claim.
        if (korrektur.Typ != BelegTyp.Rechnungskorrektur || !korrektur.Festgeschrieben || korrektur.QuellBelegId != Id || korrektur.SummeBrutto >= 0)
            throw new GeschaeftsregelException("Die Rechnungskorrektur passt nicht zu dieser Rechnung.");
        // Example: with 126.00 open, a correction of −130.00 is refused.
        if (-korrektur.SummeBrutto > OffenerBetrag)
            throw new GeschaeftsregelException("Der Preisnachlass ist höher als der offene Betrag.");
        // Reductions add up: corrections of 30 and 20 give Nachlass 50, and Forderung falls by
        // that amount.
        Nachlass += -korrektur.SummeBrutto;
        // A reduction can settle the invoice: a claim of 226, 176 paid and a reduction of 50 give
        // Forderung 176 and status Bezahlt.
        AktualisiereZahlstatus();
        // The event is tied to the correction's Id, not the invoice's.
        Melde(new KundenEreignis(KundeId, EreignisTyp.PreisnachlassGewaehrt,
            $"Preisnachlass {Geld.Format(-korrektur.SummeBrutto)} zu {Nummer} ({korrektur.Nummer})",
            korrektur.Positionen.FirstOrDefault()?.Beschreibung, "Beleg", korrektur.Id));
    }

    /// <summary>
    /// Vorlage einer Stornorechnung: alle Positionen der Rechnung mit negierter Menge.
    /// Gewährte Preisnachlässe (festgeschriebene Rechnungskorrekturen) werden ebenfalls negiert
    /// übernommen; ihre Summe muss dem vermerkten Nachlass entsprechen.
    /// </summary>
    public Beleg ErzeugeStornoEntwurf(DateOnly heute, IReadOnlyList<Beleg>? korrekturen = null)
    {
        // Offen and Bezahlt invoices can be cancelled; a second cancellation is refused because
        // the status is then Storniert.
        if (Typ != BelegTyp.Rechnung || Status is not (BelegStatus.Offen or BelegStatus.Bezahlt))
            throw new UngueltigerStatusuebergangException("Nur gestellte, nicht stornierte Rechnungen können storniert werden.");
        korrekturen ??= [];
        // Every correction passed in must be finalised and belong to this invoice.
        if (korrekturen.Any(k => k.Typ != BelegTyp.Rechnungskorrektur || !k.Festgeschrieben || k.QuellBelegId != Id))
            throw new GeschaeftsregelException("Die Rechnungskorrekturen passen nicht zu dieser Rechnung.");
        // The corrections must add up to the recorded reduction: with Nachlass 50, corrections of
        // −30 and −20 pass, while leaving one of them out fails.
        if (-korrekturen.Sum(k => k.SummeBrutto) != Nachlass)
            throw new GeschaeftsregelException("Die gewährten Preisnachlässe stimmen nicht mit den Rechnungskorrekturen überein.");

        var storno = new Beleg
        {
            Typ = BelegTyp.Stornorechnung,
            Status = BelegStatus.Entwurf,
            KundeId = KundeId,
            Empfaenger = Empfaenger,
            Belegdatum = heute,
            IstKleinunternehmer = IstKleinunternehmer,
            QuellBelegId = Id,
            LeistungVon = LeistungVon,
            LeistungBis = LeistungBis,
            KundenReferenz = KundenReferenz,
            Betreff = "Storno der Rechnung " + Nummer + " vom " + Geld.FormatDatum(Belegdatum),
            Einleitung = korrekturen.Count == 0
                ? $"hiermit storniere ich die Rechnung {Nummer} vom {Geld.FormatDatum(Belegdatum)} in voller Höhe."
                : $"hiermit storniere ich die Rechnung {Nummer} vom {Geld.FormatDatum(Belegdatum)} in voller Höhe, unter Anrechnung des bereits gewährten Preisnachlasses ({string.Join(", ", korrekturen.Select(k => k.Nummer))}).",
            Schlusstext = "Mit freundlichen Grüßen"
        };
        // Invoice lines come first with negated quantity, then each correction's lines, ordered by
        // correction number, with their −1 quantity turned positive, so the cancellation nets out
        // the claim after reductions; deduction tags are cleared so the copied lines are plain
        // positions.
        storno.SetzePositionen(_positionen.OrderBy(p => p.Reihenfolge)
            .Select(p => ((Guid?)null, p.AlsDaten() with { Menge = -p.Menge, ArtikelId = p.ArtikelId, AbzugVonBelegId = null }))
            .Concat(korrekturen.OrderBy(k => k.Nummer).SelectMany(k => k.Positionen.OrderBy(p => p.Reihenfolge)
                .Select(p => ((Guid?)null, p.AlsDaten() with
                {
                    Bezeichnung = "abzüglich Preisnachlass " + k.Nummer + " vom " + Geld.FormatDatum(k.Belegdatum),
                    Menge = -p.Menge,
                    AbzugVonBelegId = null
                }))))
            .ToList());
        // Returned as a draft; finalising it and then calling MarkiereStorniert complete the
        // cancellation.
        return storno;
    }

    /// <summary>Vermerkt eine festgeschriebene Stornorechnung und schließt den Beleg.</summary>
    public void MarkiereStorniert(Beleg storno)
    {
        if (Typ != BelegTyp.Rechnung || Status is not (BelegStatus.Offen or BelegStatus.Bezahlt))
            throw new UngueltigerStatusuebergangException("Diese Rechnung kann nicht storniert werden.");
        // The cancellation must be finalised and point to this invoice.
        if (storno.Typ != BelegTyp.Stornorechnung || !storno.Festgeschrieben || storno.QuellBelegId != Id)
            throw new GeschaeftsregelException("Die Stornorechnung passt nicht zu dieser Rechnung.");
        // Payments stay recorded; OffenerBetrag now reports 0, and refunds can still be entered.
        Status = BelegStatus.Storniert;
        StorniertDurchId = storno.Id;
        Melde(new KundenEreignis(KundeId, EreignisTyp.RechnungStorniert, "Rechnung " + Nummer + " storniert durch " + storno.Nummer, null, "Beleg", Id));
    }

    /// <summary>Vorlage einer Rechnung auf Basis des Angebots: selbe Positionen/Beträge, Datum heute.</summary>
    public Beleg ErzeugeRechnungAusAngebot(Kunde kunde, Firmenprofil profil, DateOnly heute)
    {
        // Order confirmations are rejected here, even though ErzeugeRechnungAusAuftrag would
        // accept them.
        if (Typ != BelegTyp.Angebot || Status is not (BelegStatus.Versendet or BelegStatus.Angenommen))
            throw new UngueltigerStatusuebergangException("Nur fertiggestellte, offene oder angenommene Angebote können in eine Rechnung übernommen werden.");
        return ErzeugeRechnungAusAuftrag(kunde, profil, heute, false);
    }

    /// <summary>Rechnung oder Schlussrechnung mit den Leistungspositionen eines offenen Auftrags.</summary>
    public Beleg ErzeugeRechnungAusAuftrag(Kunde kunde, Firmenprofil profil, DateOnly heute, bool schluss)
    {
        // Accepts sent or accepted quotes and confirmed order confirmations.
        PruefeOffenerAuftrag();
        var rechnung = NeueRechnung(kunde, profil, heute);
        rechnung.QuellBelegId = Id;
        // The flag chooses between a full and a final invoice; only a final invoice can later take
        // deductions.
        rechnung.Rechnungsart = schluss ? Rechnungsart.Schluss : Rechnungsart.Voll;
        rechnung.Betreff = Betreff;
        rechnung.KundenReferenz = KundenReferenz;
        rechnung.LeistungVon = LeistungVon;
        rechnung.LeistungBis = LeistungBis;
        // Only service lines are copied, never deduction lines.
        rechnung.SetzePositionen(KopiereDaten());
        // Tax treatment follows the current profile, not the source document, so a quote made
        // under the small-business rule becomes taxable if the profile has changed since.
        rechnung.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz);
        return rechnung;
    }

    // ------------------------------------------------------------------
    // Auftragsverwaltung – Auftragsbestätigung, Abschlagsrechnungen, Abzüge der Schlussrechnung
    // ------------------------------------------------------------------

    /// <summary>Auftragsbestätigung aus einem fertiggestellten Angebot (kopiert die Positionen).</summary>
    public Beleg ErzeugeAuftragsbestaetigung(Kunde kunde, Firmenprofil profil, DateOnly heute)
    {
        if (Typ != BelegTyp.Angebot || Status is not (BelegStatus.Versendet or BelegStatus.Angenommen))
            throw new UngueltigerStatusuebergangException("Nur fertiggestellte, offene oder angenommene Angebote können bestätigt werden.");
        var ab = NeueAuftragsbestaetigung(kunde, profil, heute);
        ab.QuellBelegId = Id;
        ab.Betreff = Betreff;
        ab.KundenReferenz = KundenReferenz;
        // Positions are copied without deduction lines; unlike for invoices, the service period is
        // not copied.
        ab.SetzePositionen(KopiereDaten());
        ab.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz);
        return ab;
    }

    /// <summary>
    /// Abschlagsrechnung über einen Teilbetrag aus der Auftragssumme. Angegeben wird
    /// <paramref name="prozent"/> oder <paramref name="betragBrutto"/>; der Prozentsatz hat Vorrang.
    /// </summary>
    public Beleg ErzeugeAbschlagsrechnung(Kunde kunde, Firmenprofil profil, DateOnly heute,
        decimal? betragBrutto, decimal? prozent, decimal bereitsAbgerechnetBrutto, int laufendeNummer)
    {
        PruefeOffenerAuftrag();
        // The order total leaves out deduction lines.
        var zuAbrechnen = BelegSummenBerechnung.Berechne(Leistungspositionen);
        if (zuAbrechnen.Brutto <= 0) throw new GeschaeftsregelException("Der Auftrag hat keinen positiven Betrag – ein Abschlag ist nicht möglich.");

        decimal brutto;
        string bezugshinweis;
        // The percentage wins when both are given; for example, 30 % of 11,900.00 gives 3,570.00.
        if (prozent is { } p)
        {
            // Zero and negative percentages are rejected, while exactly 100 is allowed.
            if (p <= 0 || p > 100) throw new GeschaeftsregelException("Der Prozentsatz muss zwischen 0 und 100 liegen.");
            brutto = Geld.Runden(zuAbrechnen.Brutto * p / 100m);
            bezugshinweis = $"{Geld.FormatProzent(p)} der Auftragssumme von {Geld.Format(zuAbrechnen.Brutto)}";
        }
        else if (betragBrutto is { } b)
        {
            brutto = Geld.Runden(b);
            bezugshinweis = $"Auftragssumme {Geld.Format(zuAbrechnen.Brutto)}";
        }
        else throw new ArgumentException("Betrag oder Prozentsatz angeben.");

        // A fixed amount that rounds to 0.00 is rejected as well.
        if (brutto <= 0) throw new GeschaeftsregelException("Der Abschlag muss größer als 0 sein.");
        // bereitsAbgerechnetBrutto comes from the caller: an order of 11,900.00 with 3,570.00
        // already billed leaves 8,330.00, and a larger partial invoice is refused; a negative
        // remainder is shown as 0.00.
        var rest = zuAbrechnen.Brutto - bereitsAbgerechnetBrutto;
        if (brutto > rest)
            throw new GeschaeftsregelException(
                $"Der Abschlag ({Geld.Format(brutto)}) ist höher als der noch nicht abgerechnete Auftragswert ({Geld.Format(Math.Max(0, rest))}).");

        // Aufteilung wie die Leistung selbst: je Steuersatz ein Bruttoanteil anhand des Verhältnisses.
        var steuerSaetze = zuAbrechnen.SteuerZeilen.Where(z => z.Basis + z.Steuer != 0m).ToList();
        var positionen = new List<(Guid?, PositionDaten)>();
        decimal verteilt = 0m;
        for (var i = 0; i < steuerSaetze.Count; i++)
        {
            var z = steuerSaetze[i];
            // Same split as in ErzeugeKorrekturEntwurf but based on the order gross; with a single
            // 19 % rate, all 3,570.00 goes to that rate, and the net unit price becomes 3,570.00 /
            // 1.19 = 3,000.00.
            var anteilBrutto = i == steuerSaetze.Count - 1 ? brutto - verteilt : Geld.Runden(brutto * (z.Basis + z.Steuer) / zuAbrechnen.Brutto);
            verteilt += anteilBrutto;
            // Exempt or zero-rate shares are used as the net price directly.
            var einzelpreis = z.Kategorie == UstKategorie.E || z.Satz == 0m ? anteilBrutto : Geld.Runden(anteilBrutto / (1m + z.Satz / 100m));
            var bezeichnung = $"{laufendeNummer}. Abschlag" + (steuerSaetze.Count > 1 ? " (" + Geld.FormatProzent(z.Satz) + " USt)" : "");
            var beschreibung = $"gemäß {Bezeichnung} {Nummer} vom {Geld.FormatDatum(Belegdatum)}" + (string.IsNullOrWhiteSpace(Betreff) ? "" : " – " + Betreff) + "\n" + bezugshinweis;
            // One line per tax rate, each with quantity 1.
            positionen.Add((null, new PositionDaten(bezeichnung, beschreibung, 1m, "Pauschal", einzelpreis, 0m, z.Satz, z.Kategorie)));
        }

        var rechnung = NeueRechnung(kunde, profil, heute);
        rechnung.QuellBelegId = Id;
        rechnung.Rechnungsart = Rechnungsart.Abschlag;
        // The running number also feeds Bezeichnung, for example "2. Abschlagsrechnung".
        rechnung.Abschlagsnummer = laufendeNummer;
        rechnung.Betreff = Betreff;
        rechnung.KundenReferenz = KundenReferenz;
        rechnung.Einleitung = "wie vereinbart berechne ich Ihnen einen Abschlag auf den Auftrag " + Nummer + ":";
        rechnung.SetzePositionen(positionen);
        // The tax mode follows the profile and may rewrite the categories chosen above.
        rechnung.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz);
        return rechnung;
    }

    /// <summary>
    /// Ersetzt einer Schlussrechnung die mit dem Auftrag verrechneten Anzahlungen aus den
    /// gestellten, nicht stornierten Abschlagsrechnungen; eine leere Liste entfernt alle
    /// bestehenden Abzugspositionen.
    /// </summary>
    public void SetzeAbzuege(IEnumerable<Beleg> abschlaege)
    {
        PruefeBearbeitbar();
        // Only final invoices take deductions; a full invoice must first pass through
        // InSchlussrechnungUmwandeln.
        if (Rechnungsart != Rechnungsart.Schluss)
            throw new GeschaeftsregelException("Abzüge gibt es nur in Schlussrechnungen.");

        // Leistung behalten (und damit auch ArtikelId, Daten-Identität, Reihenfolge), Abzüge neu schreiben.
        var liste = _positionen.Where(p => !p.IstAbzug).OrderBy(p => p.Reihenfolge).Select(p => ((Guid?)p.Id, p.AlsDaten())).ToList();
        // Partial invoices are processed by date, then by number compared ordinally, so the
        // deduction lines come out in a stable order.
        foreach (var a in abschlaege.OrderBy(a => a.Belegdatum).ThenBy(a => a.Nummer, StringComparer.Ordinal))
        {
            // Each must be a finalised, non-cancelled partial invoice of the same order (same
            // QuellBelegId); a single mismatch rejects the whole call before any position changes.
            if (a.Typ != BelegTyp.Rechnung || a.Rechnungsart != Rechnungsart.Abschlag || !a.Festgeschrieben || a.Status == BelegStatus.Storniert || a.QuellBelegId != QuellBelegId)
                throw new GeschaeftsregelException($"{a.Bezeichnung} {a.Anzeigenummer} gehört nicht als gestellter Abschlag zu diesem Auftrag.");
            // Deductions are taken per tax rate from the partial invoice's service lines, skipping
            // rates with a zero net base.
            var steuerSaetze = BelegSummenBerechnung.Berechne(a.Leistungspositionen).SteuerZeilen.Where(z => z.Basis != 0m).ToList();
            // Each deduction carries the net base with quantity −1 and the partial invoice's Id;
            // for example, a partial invoice of 3,000.00 net at 19 % yields −1 × 3,000.00 at 19 %.
            foreach (var z in steuerSaetze)
                liste.Add(((Guid?)null, new PositionDaten($"abzüglich {a.Bezeichnung} {a.Nummer} vom {Geld.FormatDatum(a.Belegdatum)}" + (steuerSaetze.Count > 1 ? " (" + Geld.FormatProzent(z.Satz) + " USt)" : ""), null, -1m, "Pauschal", z.Basis, 0m, z.Satz, z.Kategorie, null, a.Id)));
        }

        // Kept service lines reuse their Ids, while old deduction lines are absent from the list
        // and get removed.
        SetzePositionen(liste);
    }

    /// <summary>
    /// Erzeugt einen neuen Entwurf auf Basis dieses Belegs: Angebot und Auftragsbestätigung
    /// bleiben beim Typ, alle anderen Belege werden zur Rechnung.
    /// </summary>
    public Beleg Kopieren(Kunde kunde, Firmenprofil profil, DateOnly heute)
    {
        // Corrections cannot be copied.
        if (Typ == BelegTyp.Rechnungskorrektur)
            throw new GeschaeftsregelException("Eine Rechnungskorrektur kann nicht kopiert werden – sie entsteht über „Preisnachlass“ an der Rechnung.");
        // Any type other than quote or order confirmation becomes a new invoice; Rechnungsart,
        // Abschlagsnummer and QuellBelegId are not carried over.
        var b = Typ switch
        {
            BelegTyp.Angebot => NeuesAngebot(kunde, profil, heute),
            BelegTyp.Auftragsbestaetigung => NeueAuftragsbestaetigung(kunde, profil, heute),
            _ => NeueRechnung(kunde, profil, heute)
        };
        b.Betreff = Betreff;
        b.KundenReferenz = KundenReferenz;
        // Cancellation lines are negated back to positive quantities (a line of −2 becomes +2);
        // for other types, deduction lines are dropped.
        b.SetzePositionen(Typ == BelegTyp.Stornorechnung
            ? _positionen.OrderBy(p => p.Reihenfolge).Select(p => ((Guid?)null, p.AlsDaten() with { Menge = -p.Menge })).ToList()
            : KopiereDaten());
        // The tax mode follows the profile at the time of copying.
        b.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz);
        return b;
    }

    /// <summary>
    /// Only drafts count as deletable.
    /// </summary>
    public bool IstLoeschbar => Status == BelegStatus.Entwurf && !Festgeschrieben;

    /// <summary>Kopie der Leistungspositionen ohne Abzugszeilen – für Folgebelege aus dem Auftrag.</summary>
    private List<(Guid?, PositionDaten)> KopiereDaten() =>
        Leistungspositionen.Select(p => ((Guid?)null, p.AlsDaten() with { AbzugVonBelegId = null })).ToList();

    private void PruefeOffenerAuftrag()
    {
        if (!IstOffenerAuftrag)
            throw new UngueltigerStatusuebergangException("Rechnungen, Abschlags- und Schlussrechnungen entstehen nur aus offenen bzw. angenommenen Angeboten oder bestätigten Aufträgen.");
    }

    private void AktualisiereZahlstatus()
    {
        // Only Offen and Bezahlt are recalculated, so Storniert stays; a positive claim that is
        // fully covered gives Bezahlt (claim 100.00, paid 100.00), while a claim of 0.00 stays
        // Offen.
        if (Status is BelegStatus.Offen or BelegStatus.Bezahlt)
            Status = Forderung > 0m && Bezahlt >= Forderung ? BelegStatus.Bezahlt : BelegStatus.Offen;
    }

    private void BerechneSummen()
    {
        // BelegSummenBerechnung does the rounding and tax grouping; the three totals are copied
        // from its result.
        var s = BelegSummenBerechnung.Berechne(_positionen);
        SummeNetto = s.Netto;
        SummeSteuer = s.Steuer;
        SummeBrutto = s.Brutto;
    }

    private void PruefeBearbeitbar()
    {
        // Both flags must show a draft for edits; the exception carries the number, if one is set.
        if (Festgeschrieben || Status != BelegStatus.Entwurf)
            throw new BelegFestgeschriebenException(Nummer);
    }
}
