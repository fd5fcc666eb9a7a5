namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Der Inhalt eines Lizenzschlüssels.
/// </summary>
/// <param name="Art">Ob der Schlüssel je erneuert werden muss.</param>
/// <param name="Inhaber">Für wen die Lizenz gilt – ein Firmenname oder Name der
/// Inhaberin/des Inhabers, wie er auf der Bestellung steht. Er erscheint im Code
/// selbst: so lässt sich jeder Schlüssel zurückverfolgen.</param>
/// <param name="Kennung">Ein Schlüssel je Kunde, Zahlung oder Bestellvorgang.</param>
/// <param name="Ausgestellt">Ab wann der Schlüssel gilt.</param>
/// <param name="GueltigBis">Bis wann; ohne Wert ist der Schlüssel unbefristet.</param>
public sealed record Lizenz(
    Lizenzart Art,
    string Inhaber,
    string Kennung,
    DateOnly Ausgestellt,
    DateOnly? GueltigBis)
{
    /// <summary>Die Lizenzart als Anzeigetext.</summary>
    public string ArtText => Art switch
    {
        Lizenzart.Jahreslizenz => "Jahreslizenz",
        Lizenzart.Freilizenz => "Freilizenz",
        _ => "Lizenz"
    };
}
