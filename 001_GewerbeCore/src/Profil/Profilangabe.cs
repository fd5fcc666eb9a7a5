namespace Gewerbe.Core.Profil;

/// <summary>Fehlende Angabe – Text für den GUI-Hinweis und Feldname, an den ein Klick springt.</summary>
public sealed record Profilangabe(string Text, string Feld);
