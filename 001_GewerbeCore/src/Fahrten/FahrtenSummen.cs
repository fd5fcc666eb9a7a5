namespace Gewerbe.Core.Fahrten;

/// <summary>Kilometersummen eines Fahrzeugs nach Fahrtart.</summary>
public sealed record FahrtenSummen(decimal Geschaeftlich, decimal WohnungBetrieb, decimal Privat)
{
	/// <summary>Die Gesamtkilometer (alle drei Arten).</summary>
	public decimal Gesamt => Geschaeftlich + WohnungBetrieb + Privat;

	/// <summary>Anteil des Privaten an der Gesamtnutzung in Prozent.</summary>
	public decimal PrivatAnteil => Gesamt == 0 ? 0 : Math.Round(Privat / Gesamt * 100, 1, MidpointRounding.AwayFromZero);
}
