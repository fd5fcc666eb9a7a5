/*
 * Models a recurring invoice template. Setze validates and stores the terms, keeping the line
 * items as a JSON string that Positionen reads back. Setze and Weiterschalten both set
 * NaechstesDatum from Periodenbeginn rather than stepping it forward; Periodenbeginn works from
 * Beginn, the count of generated invoices and a month offset. A caller checks IstFaellig, builds
 * the invoice content with NaechsteRechnung, then calls Weiterschalten to move on. Ersetze and
 * Leistungszeitraum turn a period into text for the placeholders.
 */
using System.Text.Json;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Vorlage für eine wiederkehrende Rechnung — Wartungsvertrag, Abo, Miete, ein monatlicher
/// Pauschalposten.
///
/// Die Vorlage hält Betreff und Positionen. Der Leistungszeitraum steht vorher nicht fest und
/// wird bei jeder Erzeugung bestimmt. Über Platzhalter wie „{Leistungszeitraum}" wird er in
/// Betreff, Bezeichnung und Beschreibung eingesetzt.
/// </summary>
public sealed class WiederkehrendeRechnung : Entitaet
{
	public Guid KundeId { get; private set; }
	public string Bezeichnung { get; private set; } = "";
	public Intervall Intervall { get; private set; } = Intervall.Monatlich;
	public DateOnly Beginn { get; private set; }
	public DateOnly? Ende { get; private set; }
	public string Betreff { get; private set; } = "";
	public string PositionenJson { get; private set; } = "[]";
	public bool Aktiv { get; private set; } = true;
	/// <summary>
	/// Number of periods already invoiced. It is also the index of the next period for
	/// Periodenbeginn and Zeitraum.
	/// </summary>
	public int AnzahlErzeugt { get; private set; }
	public DateOnly NaechstesDatum { get; private set; }
	public DateOnly? LetzteErzeugung { get; private set; }
	/// <summary>
	/// Months added to every period start on top of index times interval. It becomes nonzero only
	/// when Setze changes the interval after invoices exist.
	/// </summary>
	public int Monatsversatz { get; private set; }

	private WiederkehrendeRechnung() { }

	public WiederkehrendeRechnung(VorlageDaten daten) => Setze(daten);

	/// <summary>
	/// Deserialized anew on every access, so SummeNetto, Jahreswert and NaechsteRechnung each parse
	/// the JSON again and get their own list.
	/// </summary>
	public IReadOnlyList<VorlagePosition> Positionen =>
		JsonSerializer.Deserialize<List<VorlagePosition>>(PositionenJson) ?? [];

	/// <summary>Beendet — ein befristeter Vertrag, dessen nächste Periode erst nach dem
	/// Vertragsende beginnen würde.</summary>
	public bool IstBeendet => Ende is { } e && NaechstesDatum > e;

	/// <summary>Summe einer Periode, netto.</summary>
	public decimal SummeNetto => Positionen.Sum(p => BelegSummenBerechnung.PositionsGesamt(p.Menge, p.Einzelpreis, 0));

	/// <summary>Nettowert des Vertrags im Jahr: die Summe einer Periode mal der Anzahl der
	/// Perioden im Jahr. Das Intervall zählt in Monaten und ist damit ein Divisor von zwölf.</summary>
	public decimal Jahreswert => SummeNetto * (12 / (int)Intervall);

	/// <summary>Ändert die Bedingungen. Die schon erzeugten Rechnungen verändern sich damit nicht.</summary>
	public void Setze(VorlageDaten d)
	{
		// Every check runs before any field is assigned, so a rejected call leaves the template as
		// it was.
		if (d.KundeId == Guid.Empty)
			throw new GeschaeftsregelException("Bitte einen Kunden wählen.");
		if (string.IsNullOrWhiteSpace(d.Bezeichnung))
			throw new GeschaeftsregelException("Bitte eine Bezeichnung angeben (z. B. „Wartungsvertrag Website“).");
		if (d.Positionen.Count == 0)
			throw new GeschaeftsregelException("Bitte mindestens eine Position angeben.");
		foreach (var p in d.Positionen)
		{
			if (string.IsNullOrWhiteSpace(p.Bezeichnung))
				throw new GeschaeftsregelException("Jede Position braucht eine Bezeichnung.");
			// Only a quantity of exactly zero is rejected; negative quantities pass.
			if (p.Menge == 0)
				throw new GeschaeftsregelException("Die Menge der Position „" + p.Bezeichnung + "“ darf nicht 0 sein.");
		}
		if (d.Ende is { } ende && ende < d.Beginn)
			throw new GeschaeftsregelException("Das Vertragsende liegt vor dem Beginn.");
		if (!Enum.IsDefined(d.Intervall))
			throw new GeschaeftsregelException("Unbekanntes Intervall.");

		// Wechselt das Intervall, nachdem schon Rechnungen erzeugt wurden, wird der Versatz so
		// angepasst, dass der Beginn der nächsten Periode gleich bleibt.
		if (AnzahlErzeugt > 0 && d.Intervall != Intervall)
			Monatsversatz += AnzahlErzeugt * ((int)Intervall - (int)d.Intervall);

		// Assignment comes after the offset adjustment because that step must still read the old
		// Intervall. Example: monthly with 3 invoices, switching to quarterly adds 3 × (1 − 3) =
		// −6, and Periodenbeginn(3) stays at −6 + 3 × 3 = 3 months after Beginn.
		KundeId = d.KundeId;
		Bezeichnung = d.Bezeichnung.Trim();
		Intervall = d.Intervall;
		Beginn = d.Beginn;
		Ende = d.Ende;
		Betreff = d.Betreff.Trim();
		// Items are stored trimmed. A blank description becomes null, so NaechsteRechnung skips
		// replacement for it.
		PositionenJson = JsonSerializer.Serialize(d.Positionen.Select(p => p with
		{
			Bezeichnung = p.Bezeichnung.Trim(),
			Beschreibung = string.IsNullOrWhiteSpace(p.Beschreibung) ? null : p.Beschreibung.Trim(),
			Einheit = p.Einheit.Trim()
		}).ToList());
		Aktiv = d.Aktiv;
		// Recomputed because Beginn, Intervall or the offset may have changed. AnzahlErzeugt is
		// kept, so the next index stays the same and only its date moves.
		NaechstesDatum = Periodenbeginn(AnzahlErzeugt);
	}

	public VorlageDaten AlsDaten() => new(KundeId, Bezeichnung, Intervall, Beginn, Ende, Betreff, Positionen, Aktiv);

	/// <summary>Anfang der Periode im Index, verschoben um den
	/// <see cref="Monatsversatz"/>.</summary>
	public DateOnly Periodenbeginn(int index) => Beginn.AddMonths(Monatsversatz + index * (int)Intervall);

	/// <summary>Zeitraum der Periode im Index.</summary>
	public (DateOnly Von, DateOnly Bis) Zeitraum(int index) => (Periodenbeginn(index), Periodenbeginn(index + 1).AddDays(-1));

	/// <summary>Fällig, sobald der Beginn der nächsten Periode erreicht ist, auf Wunsch einige
	/// Tage im Voraus.</summary>
	public bool IstFaellig(DateOnly heute, int vorlaufTage = 0)
		=> Aktiv && !IstBeendet && NaechstesDatum <= heute.AddDays(vorlaufTage);

	/// <summary>
	/// Builds subject, period and items for index AnzahlErzeugt without changing any state, so
	/// repeated calls give the same period until Weiterschalten runs.
	/// </summary>
	public (string Betreff, DateOnly Von, DateOnly Bis, IReadOnlyList<PositionDaten> Positionen) NaechsteRechnung(
		bool kleinunternehmer, decimal ustSatz)
	{
		if (!Aktiv) throw new GeschaeftsregelException("„" + Bezeichnung + "“ ist pausiert.");
		if (IstBeendet) throw new GeschaeftsregelException("Der Vertrag „" + Bezeichnung + "“ ist beendet.");

		// The period ends one day before the next start. AddMonths clamps to the month end: a
		// start on Jan 31 gives Feb 28 in a non-leap year, so the first period ends Feb 27. The
		// third period starts on Mar 31 again because every date is computed from Beginn.
		var (von, bis) = Zeitraum(AnzahlErzeugt);
		var kategorie = kleinunternehmer ? UstKategorie.Kleinunternehmer : UstKategorie.Standard;
		// Small-business mode forces a rate of zero whatever ustSatz is passed.
		var satz = kleinunternehmer ? 0m : ustSatz;

		// Bezeichnung und Beschreibung durch denselben Filter wie den Betreff.
		var positionen = Positionen.Select(p => new PositionDaten(
			Ersetze(p.Bezeichnung, von, bis), p.Beschreibung is null ? null : Ersetze(p.Beschreibung, von, bis), p.Menge,
			p.Einheit, p.Einzelpreis, 0, satz, kategorie)).ToList();

		// Ohne eigenen Betreff: die Bezeichnung mit angehängtem Leistungszeitraum.
		var betreff = string.IsNullOrWhiteSpace(Betreff)
			? Bezeichnung + " {Leistungszeitraum}"
			: Betreff;
		return (Ersetze(betreff, von, bis), von, bis, positionen);
	}

	/// <summary>
	/// Call this after NaechsteRechnung has produced an invoice. It advances the index and derives
	/// NaechstesDatum from it, which can pass Ende and make IstBeendet true.
	/// </summary>
	public void Weiterschalten(DateOnly heute)
	{
		AnzahlErzeugt++;
		LetzteErzeugung = heute;
		NaechstesDatum = Periodenbeginn(AnzahlErzeugt);
	}

	/// <summary>Setzt die Zeitraum-Platzhalter für den Zeitraum von <paramref name="von"/> bis
	/// <paramref name="bis"/> ein.</summary>
	public static string Ersetze(string text, DateOnly von, DateOnly bis)
	{
		var deDe = Geld.De;

		// Quarter and half-year come from the start month alone. For May, (5 − 1) / 3 + 1 = 2 and
		// (5 − 1) / 6 + 1 = 1.
		var quartal = (von.Month - 1) / 3 + 1;
		var halbjahr = (von.Month - 1) / 6 + 1;

		// {Leistungszeitraum} adapts to the whole span. {Monat}, {Quartal}, {Halbjahr} and {Jahr}
		// use only the start date, so in a longer period they name only its first part.
		return text
			.Replace("{Leistungszeitraum}", Leistungszeitraum(von, bis))
			.Replace("{Monat}", von.ToString("MMMM yyyy", deDe))
			.Replace("{Quartal}", $"{quartal}. Quartal {von.Year}")
			.Replace("{Halbjahr}", $"{halbjahr}. Halbjahr {von.Year}")
			.Replace("{Jahr}", von.Year.ToString())
			.Replace("{Zeitraum}", Geld.FormatDatum(von) + " – " + Geld.FormatDatum(bis));
	}

	/// <summary>Das Wort für den Zeitraum einer Rechnung: „Mai 2026" für einen Monat,
	/// „1. Quartal 2026" für ein Kalenderquartal, „1. Halbjahr 2026" für ein Kalenderhalbjahr,
	/// „2026" für ein Kalenderjahr, sonst die Monatsspanne. Beginnt oder endet der Zeitraum
	/// nicht an einer Monatsgrenze, die beiden Daten.</summary>
	public static string Leistungszeitraum(DateOnly von, DateOnly bis)
	{
		string Monat(DateOnly d, bool mitJahr)
			=> d.ToString(mitJahr ? "MMMM yyyy" : "MMMM", Geld.De);

		// The short forms apply only when the span starts on day 1 and ends on a month's last day.
		// The end is tested by whether the following day is a 1st.
		var monatsanfang = von.Day == 1;
		var kommtFolgetag = bis.AddDays(1);
		var monatsende = kommtFolgetag.Day == 1;
		if (!monatsanfang || !monatsende)
			return Geld.FormatDatum(von) + " – " + Geld.FormatDatum(bis);

		// Inclusive month count. 2026-11-01 to 2027-01-31 gives 12 + 1 − 11 + 1 = 3, but November
		// is no quarter start and the years differ, so both months are named with their year.
		var monate = (bis.Year - von.Year) * 12 + bis.Month - von.Month + 1;
		return monate switch
		{
			1 => Monat(von, true),
			3 when (von.Month - 1) % 3 == 0 => (von.Month - 1) / 3 + 1 + ". Quartal " + von.Year,
			6 when (von.Month - 1) % 6 == 0 => (von.Month - 1) / 6 + 1 + ". Halbjahr " + von.Year,
			12 when von.Month == 1 => von.Year.ToString(),
			_ when von.Year == bis.Year => Monat(von, false) + " – " + Monat(bis, true),
			_ => Monat(von, true) + " – " + Monat(bis, true)
		};
	}

	/// <summary>Der erste Platzhalter im Text, der nicht zum Intervall des Vertrags passt,
	/// etwa „{Monat}" bei quartalsweiser Abrechnung; sonst null.</summary>
	public static string? UnpassenderPlatzhalter(string text, Intervall intervall)
	{
		// The checks run in a fixed order and report only the first mismatch. {Leistungszeitraum},
		// {Jahr} and {Zeitraum} are never reported.
		if (text.Contains("{Monat}", StringComparison.Ordinal) && intervall != Intervall.Monatlich)
			return "{Monat}";
		if (text.Contains("{Quartal}", StringComparison.Ordinal) && intervall != Intervall.Quartalsweise)
			return "{Quartal}";
		if (text.Contains("{Halbjahr}", StringComparison.Ordinal) && intervall != Intervall.Halbjaehrlich)
			return "{Halbjahr}";
		return null;
	}

	/// <summary>Ersetzt die an ein Intervall gebundenen Platzhalter durch „{Leistungszeitraum}".</summary>
	public static string PlatzhalterAnpassen(string text)
		=> text
			.Replace("{Monat}", "{Leistungszeitraum}")
			.Replace("{Quartal}", "{Leistungszeitraum}")
			.Replace("{Halbjahr}", "{Leistungszeitraum}");

	/// <summary>Anzeigetext des Intervalls.</summary>
	public static string Text(Intervall i) => i switch { Intervall.Monatlich => "monatlich", Intervall.Quartalsweise => "vierteljährlich", Intervall.Halbjaehrlich => "halbjährlich", _ => "jährlich" };
}

/// <summary>Position einer Vorlage; Bezeichnung und Beschreibung dürfen Zeitraum-Platzhalter enthalten.</summary>
public sealed record VorlagePosition(string Bezeichnung, string? Beschreibung, decimal Menge, string Einheit, decimal Einzelpreis);
