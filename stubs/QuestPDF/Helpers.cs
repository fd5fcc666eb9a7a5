// Stand-in for QuestPDF (not served by this machine's package registry): page sizes for the
// layout that is drawn with PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Genormte Seitengrößen.</summary>
public static class PageSizes
{
    /// <summary>DIN A4, 210 × 297 mm.</summary>
    public static PageSize A4 { get; } = new(210 / 25.4f * 72, 297 / 25.4f * 72);
}
