/*
 * Customer choice with its id, shown in lists by name.
 */
namespace Gewerbe.App.Infrastruktur;

/// <summary>Eine Auswahl im Kundenauswahl-Dialog.</summary>
public sealed record KundeAuswahl(Guid Id, string Name)
{
    public override string ToString()
    {
        return Name;
    }
}
