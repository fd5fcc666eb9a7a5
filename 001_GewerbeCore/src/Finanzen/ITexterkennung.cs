namespace Gewerbe.Core.Finanzen;

/// <summary>Text aus einem Beleg (Foto/Scan/PDF) per OCR: byte[] + Dateiname.</summary>
public interface ITexterkennung
{
    /// <summary>Liest den Text des Belegs.</summary>
    Task<Belegtext> LeseAsync(byte[] inhalt, string dateiname, CancellationToken ct = default);

    /// <summary>Bequemlichkeit für Aufrufer, die nur den Text wollen.</summary>
    public async Task<string> TextAsync(byte[] inhalt, string dateiname, CancellationToken ct = default)
        => (await LeseAsync(inhalt, dateiname, ct)).Text;
}
