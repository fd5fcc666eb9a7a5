namespace Gewerbe.Core.Belege;

/// <summary>Daten, die der Dialog liefert.</summary>
public sealed record VorlageDaten(
	Guid KundeId,
	string Bezeichnung,
	Intervall Intervall,
	DateOnly Beginn,
	DateOnly? Ende,
	string Betreff,
	IReadOnlyList<VorlagePosition> Positionen,
	bool Aktiv);
