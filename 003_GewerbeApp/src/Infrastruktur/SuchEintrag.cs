using Gewerbe.Core.Allgemein;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Eintrag des Suchindex.</summary>
public sealed record SuchEintrag(string Symbol, string Titel, string Untertitel,
    string Kategorie, string Rechts, Func<Task> Oeffnen);
