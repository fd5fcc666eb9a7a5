/*
 * Groups deadline rows under one title, status and count.
 */
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Module.Termine;

/// <summary>Fristzeilen unter einem gemeinsamen Titel.</summary>
public sealed record FristGruppe(string Titel, StatusArt Art, int Anzahl, IReadOnlyList<FristZeile> Zeilen)
{
    /// <summary>
    /// Only a count of one is singular; zero also uses the plural.
    /// </summary>
    public string AnzahlText => Anzahl == 1 ? "1 Eintrag" : $"{Anzahl} Einträge";
}
