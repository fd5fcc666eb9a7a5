/*
 * Holds one logbook trip whose fields change only through Setze. Setze validates a FahrtDaten and
 * runs both in the public constructor and on every later edit. AlsDaten returns the stored values,
 * so a dialog can edit them and pass them back. Festschreiben, called directly or through Gebucht,
 * locks the trip, and from then on Setze throws.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Fahrten;

/// <summary>
/// Eine Eintragung im Fahrtenbuch: Ziel, Zweck, Kilometer, Kilometerstand.
/// </summary>
public sealed class Fahrt : Entitaet
{
	/// <summary>Nur EF-Core.</summary>
	private Fahrt() { }

	/// <summary>Legt eine neue Fahrt an; prüft die fachlichen Regeln.</summary>
	public Fahrt(FahrtDaten daten, Guid? arbeitseintragId = null)
	{
		// Set outside Setze, so later edits through Setze never touch the link to the work entry.
		ArbeitseintragId = arbeitseintragId;
		Setze(daten);
	}

	public Guid FahrzeugId { get; private set; }
	public DateOnly Datum { get; private set; }
	public FahrtArt Art { get; private set; }
	public string Start { get; private set; } = "";
	public string Ziel { get; private set; } = "";
	public string Zweck { get; private set; } = "";
	public Guid? KundeId { get; private set; }
	public decimal? KmStart { get; private set; }
	public decimal? KmEnde { get; private set; }
	public decimal Kilometer { get; private set; }
	public string? Notiz { get; private set; }

	/// <summary>Der zugehörige Arbeitseintrag, falls vorhanden.</summary>
	public Guid? ArbeitseintragId { get; private set; }

	/// <summary>Die für diese Fahrt gebildete Pauschalenbuchung; null, wenn keine anfiel.</summary>
	public Guid? BuchungId { get; private set; }

	public bool Festgeschrieben { get; private set; }
	public DateTime? FestgeschriebenAm { get; private set; }

	/// <summary>Obergrenze je Fahrt – alles darüber ist ein Tippfehler.</summary>
	public const decimal MaxKilometer = 5000;

	/// <summary>
	/// Übernimmt geänderte Felder und prüft die fachlichen Regeln.
	/// </summary>
	public void Setze(FahrtDaten d)
	{
		// Checked first, so a locked trip throws before any other rule runs or any field changes.
		if (Festgeschrieben)
			throw new GeschaeftsregelException(
				"Die Fahrt ist festgeschrieben und kann nicht mehr geändert werden. Bitte eine Korrekturfahrt mit Vermerk anlegen.");

		if (d.FahrzeugId == Guid.Empty)
			throw new GeschaeftsregelException("Bitte das Fahrzeug wählen.");

		// Sind Kilometerstand zu Beginn und Ende bekannt, ergeben sich die Kilometer daraus;
		// sonst gilt die angegebene Zahl.
		var km = Geld.Runden(d.Kilometer);
		// When both readings are given, their difference replaces the entered Kilometer: KmStart
		// 12000 and KmEnde 12045 give 45, whatever was typed. With one reading or none, the
		// rounded entered value is used.
		if (d.KmStart is { } anfang && d.KmEnde is { } ende)
		{
			if (anfang < 0 || ende <= anfang)
				throw new GeschaeftsregelException("Der Kilometerstand am Ende muss größer sein als zu Beginn.");
			km = ende - anfang;
		}
		if (km <= 0)
			throw new GeschaeftsregelException("Bitte die gefahrenen Kilometer angeben (oder Kilometerstand zu Beginn und Ende).");
		if (km > MaxKilometer)
			throw new GeschaeftsregelException($"Mehr als {MaxKilometer:N0} km an einem Tag – bitte prüfen.");

		// Private trips may leave the destination blank; business and home-to-work trips may not.
		if (d.Art != FahrtArt.Privat && string.IsNullOrWhiteSpace(d.Ziel))
			throw new GeschaeftsregelException("Bitte das Ziel der Fahrt angeben (Ort bzw. Anschrift).");

		// For business trips, a chosen customer can stand in for a blank purpose.
		if (d.Art == FahrtArt.Geschaeftlich && string.IsNullOrWhiteSpace(d.Zweck) && d.KundeId is null)
			throw new GeschaeftsregelException("Bitte den Anlass der Fahrt bzw. den besuchten Kunden angeben.");

		// All checks come before this point, so rejected input leaves every field unchanged.
		FahrzeugId = d.FahrzeugId;
		Datum = d.Datum;
		Art = d.Art;
		Start = d.Start.Trim();
		Ziel = d.Ziel.Trim();
		Zweck = d.Zweck.Trim();
		KundeId = d.KundeId;
		KmStart = d.KmStart;
		KmEnde = d.KmEnde;
		Kilometer = km;
		Notiz = string.IsNullOrWhiteSpace(d.Notiz) ? null : d.Notiz.Trim();
	}

	/// <summary>Die änderbaren Felder als Eingabeform (für den Bearbeiten-Dialog).</summary>
	public FahrtDaten AlsDaten() => new(FahrzeugId, Datum, Art, Start, Ziel, Zweck, KundeId, KmStart, KmEnde, Kilometer, Notiz);

	/// <summary>
	/// Schreibt die Fahrt fest. Idempotent: ein erneuter Lauf ändert nichts – insbesondere nicht den Zeitstempel.
	/// </summary>
	public void Festschreiben(DateTime jetztUtc)
	{
		// Returning early keeps the first lock time; a later call with a newer time changes
		// nothing.
		if (Festgeschrieben) return;
		Festgeschrieben = true;
		FestgeschriebenAm = jetztUtc;
	}

	/// <summary>Vermerkt die erzeugte Pauschalenbuchung und schreibt die Fahrt fest.</summary>
	public void Gebucht(Guid buchungId, DateTime jetztUtc)
	{
		if (Art != FahrtArt.Geschaeftlich)
			throw new GeschaeftsregelException("Nur geschäftliche Fahrten werden über die Kilometerpauschale gebucht.");
		BuchungId = buchungId;
		// If the trip is already locked, the original lock time stays, while the new booking id is
		// still stored.
		Festschreiben(jetztUtc);
	}
}
