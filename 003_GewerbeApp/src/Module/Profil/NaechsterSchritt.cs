/*
 * A setup step with a command to carry it out; Offen is simply the inverse of Erledigt.
 */
using CommunityToolkit.Mvvm.Input;

namespace Gewerbe.App.Module.Profil;

/// <summary>Ein Schritt, der mit dem Ausfuehren-Knopf direkt anpackbar ist.</summary>
public sealed record NaechsterSchritt(string Titel, string Beschreibung, string Knopf, bool Erledigt, IAsyncRelayCommand Ausfuehren)
{
    public bool Offen => !Erledigt;
}
