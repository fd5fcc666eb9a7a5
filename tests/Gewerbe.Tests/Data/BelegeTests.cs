/*
 * Checks that locking an invoice gives it the first number of the year, a gross total of 119 and
 * an archived PDF on disk, and that the next invoice takes the following number.
 */
using Gewerbe.Core.Belege;

namespace Gewerbe.Tests.Data;

public class BelegeTests
{
    [Fact]
    public async Task Gestellte_Rechnung_bekommt_Nummer_und_archiviertes_PDF()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        Assert.Equal("RE-2026-0001", rechnung.Nummer);
        Assert.Equal(119m, rechnung.SummeBrutto);
        var (pdf, _, pfad) = await b.Belege.PdfAsync(rechnung.Id);
        // PDF files begin with the ASCII bytes %PDF.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.True(File.Exists(pfad));
        Assert.Equal("RE-2026-0002", (await b.RechnungAsync()).Nummer);
    }
}
