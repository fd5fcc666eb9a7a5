namespace Gewerbe.Core.Belege.Druck;

/// <summary>Vertrag des Beleg-PDF-Bauwerks.</summary>
public interface IBelegPdfErzeuger
{
    /// <summary>Erzeugt das Beleg-PDF aus dem aufbereiteten Druckmodell.</summary>
    byte[] Erzeuge(BelegDruckModell modell);

    /// <summary>Fügt mehrere Beleg-PDFs zusammen.</summary>
    byte[] Zusammenfuegen(IReadOnlyList<byte[]> pdfs);
}
