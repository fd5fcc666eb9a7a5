namespace Gewerbe.App.Infrastruktur;

/// <summary>Eingabe des Preisnachlass-Dialogs (Betrag und Grund).</summary>
public sealed record PreisnachlassEingabe(decimal Betrag, string Grund);
