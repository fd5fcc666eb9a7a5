using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Module.Belege;

/// <summary>Zahlung als Listenzeile.</summary>
public sealed record ZahlungZeile(Guid Id, DateOnly Datum, decimal Betrag, string Art, string Notiz);

/// <summary>Folgebeleg als Listenzeile.</summary>
public sealed record FolgeZeile(Guid Id, string Titel, string Nummer, string StatusText, StatusArt StatusArt, string Betrag);

/// <summary>Summenzeile der Positionstabelle.</summary>
public sealed record SummenZeile(string Text, string Betrag);
