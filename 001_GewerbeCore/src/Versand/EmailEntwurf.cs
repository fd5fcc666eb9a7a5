namespace Gewerbe.Core.Versand;

/// <summary>
/// Transportiert Empfaenger, Text und Anhaenge einer noch nicht versandten Nachricht.
/// </summary>
/// <param name="An">Die alleinige Empfangsadresse.</param>
/// <param name="Betreff">Die Betreffzeile.</param>
/// <param name="Text">Der Nachrichtentext.</param>
/// <param name="Anhaenge">Die mitgesendeten Anhaenge.</param>
public sealed record EmailEntwurf(
    string An,
    string Betreff,
    string Text,
    IReadOnlyList<EmailAnhang> Anhaenge)
{
    /// <summary>
    /// Erstellt einen Entwurf mit genau einem Anhang.
    /// </summary>
    public EmailEntwurf(string an, string betreff, string text, string dateiname, byte[] anhang)
        : this(an, betreff, text, [new EmailAnhang(dateiname, anhang)])
    {
    }
}
