namespace Gewerbe.App.Infrastruktur;

/// <summary>Eingabe des Verschlüsselungsassistenten.</summary>
public sealed record VerschluesselungEingabe(string Passwort, string Wiederherstellung, string Bisherig);
