/*
 * Stateless calculations over Fahrt objects, with no storage or display involved. The allowance is
 * kilometres times a rate the caller chooses, rounded by Geld.Runden. Kilometre totals per trip
 * type become a FahrtenSummen. The odometer check turns gaps and drops between consecutive trips
 * into readable findings. The display labels map any unlisted FahrtArt to private and any
 * non-default FahrzeugArt to a company vehicle.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Fahrten;

/// <summary>
/// Reine Fahrtenbuch-Rechnungen: Pauschalen, Summen und Prüfungen.
/// Keine Datenbank, keine Oberfläche.
/// </summary>
public static class Fahrtenbuchrechnung
{
	/// <summary>Standardsatz für die Kilometerpauschale: 0,30 €/km.</summary>
	public const decimal StandardKilometerpauschale = 0.30m;

	/// <summary>
	/// Pauschale für ein geschäftlich genutztes Privatfahrzeug: Kilometer mal Satz, gerundet.
	/// Den Satz legt der Aufrufer fest.
	/// </summary>
	public static decimal Pauschale(decimal kilometer, decimal satz) => Geld.Runden(kilometer * satz);

	/// <summary>Zieht die Kilometersummen nach Fahrtart aus dem Fahrtenbuch.</summary>
	public static FahrtenSummen Summen(IEnumerable<Fahrt> fahrten)
	{
		// Materialised once, because the source is filtered and summed three times.
		var liste = fahrten.ToList();
		return new FahrtenSummen(
			liste.Where(f => f.Art == FahrtArt.Geschaeftlich).Sum(f => f.Kilometer),
			liste.Where(f => f.Art == FahrtArt.WohnungBetrieb).Sum(f => f.Kilometer),
			liste.Where(f => f.Art == FahrtArt.Privat).Sum(f => f.Kilometer));
	}

	/// <summary>
	/// Prüft die Kilometerstand-Kette des Fahrtenbuchs: Der Stand zu Beginn einer Fahrt muss dem
	/// Ende der vorigen entsprechen. Lücken und Rückschritte werden als Befunde gemeldet.
	/// Die Fahrten müssen zu einem Fahrzeug gehören.
	/// </summary>
	public static IReadOnlyList<string> PruefeKilometerstand(IEnumerable<Fahrt> fahrtenEinesFahrzeugs)
	{
		var befunde = new List<string>();
		Fahrt? vorige = null;
		// Trips missing either reading are skipped, so they neither break nor bridge the chain.
		// Ordering by KmStart puts several trips on the same date in sequence.
		foreach (var f in fahrtenEinesFahrzeugs.Where(f => f.KmStart is not null && f.KmEnde is not null)
													.OrderBy(f => f.Datum).ThenBy(f => f.KmStart))
		{
			if (vorige is not null)
			{
				// Example: a previous end of 12045 and a next start of 12060 report a 15 km gap;
				// matching values report nothing.
				if (f.KmStart > vorige.KmEnde)
					befunde.Add($"{Geld.FormatDatum(f.Datum)}: Lücke von {Geld.FormatMenge(f.KmStart!.Value - vorige.KmEnde!.Value)} km " +
								$"(Ende {Geld.FormatMenge(vorige.KmEnde!.Value)}, Beginn {Geld.FormatMenge(f.KmStart!.Value)}) – fehlt eine Fahrt?");
				else if (f.KmStart < vorige.KmEnde)
					befunde.Add($"{Geld.FormatDatum(f.Datum)}: Der Kilometerstand {Geld.FormatMenge(f.KmStart!.Value)} liegt unter dem Ende der " +
								$"vorigen Fahrt ({Geld.FormatMenge(vorige.KmEnde!.Value)}).");
			}
			// Each trip is compared only with the one directly before it in this order.
			vorige = f;
		}
		return befunde;
	}

	/// <summary>Anzeigetext der Fahrtart.</summary>
	public static string Text(FahrtArt art) => art switch
	{
		FahrtArt.Geschaeftlich => "Geschäftlich",
		FahrtArt.WohnungBetrieb => "Wohnung – Betrieb",
		_ => "Privat",
	};

	/// <summary>Anzeigetext der Fahrzeugart.</summary>
	public static string Text(FahrzeugArt art) => art != default
		? "Betriebsfahrzeug (Fahrtenbuch)" : "Privatfahrzeug (Kilometerpauschale)";
}
