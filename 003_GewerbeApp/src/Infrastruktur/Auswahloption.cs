namespace Gewerbe.App.Infrastruktur;

/// <summary>Allgemeine Auswahloption für den IDialogService.</summary>
public sealed record Auswahloption(string Titel, string Beschreibung);
