using Gewerbe.Core.Finanzen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Analyse einer Datei für den Buchen-Dialog.
/// <para/>
/// <see cref="ERechnung"/> ist gesetzt, wenn die Datei eine E-Rechnung ist; andernfalls
/// kann <see cref="Erkennung"/> die Texterkennung liefern. Der Vorschlag für den Dialog liegt in <see cref="Vorschlag"/>.
/// </summary>
public sealed record DateiAnalyse(
	string Pfad,
	string Dateiname,
	ERechnungDaten ERechnung,
	BuchungDaten Vorschlag,
	BelegErkennung Erkennung = null,
	Belegtext Text = null)
{
	/// <summary>Ob die Datei eine E-Rechnung ist (strukturierte Daten verfügbar).</summary>
	public bool IstERechnung => ERechnung != null;
}
