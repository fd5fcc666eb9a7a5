namespace Gewerbe.Core.Hilfe;

/// <summary>Ein Block im Inhalt eines Hilfethemas.</summary>
public sealed record HilfeBlock(HilfeBlockArt Art, string Text, string? Zusatz = null, int Nummer = 0);

/// <summary>Ein Thema des Hilfeverzeichnisses.</summary>
public sealed record Hilfethema(string Schluessel, string Titel, string Symbol, string Kurz, string Stichworte, IReadOnlyList<HilfeBlock> Bloecke);

/// <summary>
/// Was das Hilfefenster beim Öffnen kennen muss: den Datenordner des aufrufenden Programms.
/// </summary>
public sealed record HilfeKontext(string Datenordner);
