/*
 * Records one payment against a document referenced by BelegId, so one document can hold several
 * payments. The internal constructor rounds the amount with Geld.Runden and stores a blank note as
 * null.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Eingehendes Geld zu einem Beleg. Eine Rechnung kann in Stücken bezahlt werden, deshalb
/// ein eigenes Objekt, nicht bloß ein Betrag am Beleg.
/// </summary>
public sealed class Zahlung : Entitaet
{
	public Guid BelegId { get; private set; }
	public DateOnly Datum { get; private set; }
	public decimal Betrag { get; private set; }
	public Zahlungsart Art { get; private set; }
	public string? Notiz { get; private set; }

	private Zahlung() { }

	internal Zahlung(Guid belegId, DateOnly datum, decimal betrag, Zahlungsart art, string? notiz)
	{
		BelegId = belegId;
		Datum = datum;
		Betrag = Geld.Runden(betrag);
		Art = art;
		Notiz = string.IsNullOrWhiteSpace(notiz) ? null : notiz.Trim();
	}
}
