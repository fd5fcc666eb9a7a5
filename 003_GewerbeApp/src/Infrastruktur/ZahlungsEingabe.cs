using System;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Ergebnis der Zahlungserfassung.</summary>
public sealed record ZahlungsEingabe(DateOnly Datum, decimal Betrag, Gewerbe.Core.Belege.Zahlungsart Art, string Notiz);
