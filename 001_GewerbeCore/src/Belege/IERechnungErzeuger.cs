namespace Gewerbe.Core.Belege;

/// <summary>
/// Baut XRechnung/ZUGFeRD: liefert das XML und bettet es in das
/// PDF/A-3-Dokument ein.
/// </summary>
public interface IERechnungErzeuger
{
    /// <summary>Erzeugt das XRechnung-/ZUGFeRD-XML auf Basis von Dokumentkopf und -zeilen.</summary>
    byte[] Xml(ERechnungQuelle quelle);

    /// <summary>Bettet das XML in das PDF/A-3-konforme Rechnungs-PDF ein.</summary>
    byte[] Einbetten(byte[] pdfA3, byte[] xml, DateTime zeitpunktUtc);
}
