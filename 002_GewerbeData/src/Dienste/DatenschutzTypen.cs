/*
 * Types shared by the parts of DatenschutzService: a transaction with its customer, retention end
 * and figures, a service record with its retention end, and the private Art and FristTeil of the
 * retention clean-up. VorgaengeAsync, NachweiseAsync and FristenTeileAsync build them.
 */
using Gewerbe.Core.Datenschutz;

namespace Gewerbe.Data.Dienste;

/// <summary>Ein Vorgang (verbundene Belege) mit Kunde, Frist und Kennzahlen für die Anzeige.</summary>
public sealed record VorgangInfo(Vorgang Vorgang, Guid KundeId, DateOnly? Bis, string Bezeichnung,
    IReadOnlyList<Guid> Mahnungen, string Nummern, DateOnly Datum, decimal Betrag);

/// <summary>Ein Leistungsnachweis mit seiner Aufbewahrungsfrist; null, solange ein Vorgang offen ist.</summary>
public sealed record NachweisFrist(Guid Id, string Nummer, Guid KundeId, DateOnly Datum, DateOnly? Ende);

public sealed partial class DatenschutzService
{
    /// <summary>Art eines Postens der Fristenbereinigung, aus dem Präfix seines Schlüssels.</summary>
    private enum Art { Vorgang, Nachweis, Fahrt, Bankumsatz, Kontoauszug, Kunde }

    /// <summary>Ein Posten der Fristenbereinigung mit den Datensätzen, die mit ihm gelöscht werden.</summary>
    private sealed record FristTeil(FristPosten Posten, Loeschmenge Menge, Guid? GesperrterKunde = null)
    {
        public Art Art => Enum.Parse<Art>(Posten.Schluessel[..Posten.Schluessel.IndexOf(':')]);
    }
}
