namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Position eines Werts innerhalb des OCR-Texts. <c>Start</c> zählt UTF-16-Zeichen ab 0.
/// </summary>
public readonly record struct Fundstelle(BelegFeld Feld, int Start, int Laenge);
