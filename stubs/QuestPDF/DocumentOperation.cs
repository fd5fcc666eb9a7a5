// Stand-in for QuestPDF (not served by this machine's package registry): operations on finished
// PDF files (merge, attach a file, extend XMP metadata), carried out with PDFsharp.
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace QuestPDF.Fluent;

/// <summary>Bearbeitet eine fertige PDF-Datei: anhängen, Datei einbetten, Metadaten erweitern, speichern.</summary>
public sealed class DocumentOperation
{
    /// <summary>Beziehung einer eingebetteten Datei zum Dokument (PDF/A-3 AFRelationship).</summary>
    public enum DocumentAttachmentRelationship
    {
        Data,
        Source,
        Alternative,
        Supplement,
        Unspecified
    }

    /// <summary>Eine einzubettende Datei.</summary>
    public sealed class DocumentAttachment
    {
        public string Key { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string? AttachmentName { get; set; }
        public string? MimeType { get; set; }
        public string? Description { get; set; }
        public DocumentAttachmentRelationship Relationship { get; set; } = DocumentAttachmentRelationship.Unspecified;
        public DateTime? CreationDate { get; set; }
        public DateTime? ModificationDate { get; set; }
    }

    private readonly PdfDocument _dokument;
    private readonly List<string> _xmp = [];

    private DocumentOperation(PdfDocument dokument) => _dokument = dokument;

    public static DocumentOperation LoadFile(string pfad) => new(PdfReader.Open(pfad, PdfDocumentOpenMode.Modify));

    /// <summary>Hängt alle Seiten der Datei hinten an.</summary>
    public DocumentOperation MergeFile(string pfad)
    {
        using var quelle = PdfReader.Open(pfad, PdfDocumentOpenMode.Import);
        foreach (var seite in quelle.Pages)
            _dokument.AddPage(seite);
        return this;
    }

    /// <summary>Bettet die Datei ein und trägt sie als zugeordnete Datei (/AF) des Dokuments ein.</summary>
    public DocumentOperation AddAttachment(DocumentAttachment anhang)
    {
        var name = anhang.AttachmentName ?? anhang.Key;
        using (var inhalt = File.OpenRead(anhang.FilePath))
            _dokument.AddEmbeddedFile(name, inhalt);

        // Die von PDFsharp angelegte Dateispezifikation im Namensbaum /EmbeddedFiles suchen und ergänzen.
        var namen = _dokument.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names")
            ?? throw new InvalidOperationException("Die eingebettete Datei wurde nicht angelegt.");
        PdfDictionary? spezifikation = null;
        for (var i = 0; i + 1 < namen.Elements.Count; i += 2)
            if (namen.Elements[i] is PdfString s && s.Value == name)
                spezifikation = namen.Elements.GetDictionary(i + 1);
        if (spezifikation is null)
            throw new InvalidOperationException("Die eingebettete Datei wurde nicht angelegt.");

        spezifikation.Elements.SetString("/F", name);
        spezifikation.Elements.SetString("/UF", name);
        if (anhang.Description is { } beschreibung) spezifikation.Elements.SetString("/Desc", beschreibung);
        spezifikation.Elements.SetName("/AFRelationship", "/" + anhang.Relationship);

        if (spezifikation.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F") is { } datei)
        {
            if (anhang.MimeType is { } mime) datei.Elements.SetName("/Subtype", "/" + mime.Replace("/", "#2F"));
            var parameter = datei.Elements.GetDictionary("/Params") ?? new PdfDictionary(_dokument);
            if (anhang.CreationDate is { } erstellt) parameter.Elements.SetDateTime("/CreationDate", erstellt);
            if (anhang.ModificationDate is { } geaendert) parameter.Elements.SetDateTime("/ModDate", geaendert);
            datei.Elements["/Params"] = parameter;
        }

        var af = _dokument.Internals.Catalog.Elements.GetArray("/AF");
        if (af is null)
        {
            af = new PdfArray(_dokument);
            _dokument.Internals.Catalog.Elements["/AF"] = af;
        }
        af.Elements.Add(spezifikation.Reference is { } r ? r : spezifikation);
        return this;
    }

    /// <summary>Fügt die rdf:Description-Blöcke in die XMP-Metadaten ein.</summary>
    public DocumentOperation ExtendMetadata(string xmp)
    {
        _xmp.Add(xmp);
        return this;
    }

    public void Save(string pfad)
    {
        if (_xmp.Count > 0)
            SchreibeXmp();
        _dokument.Save(pfad);
        _dokument.Dispose();
    }

    private void SchreibeXmp()
    {
        var katalog = _dokument.Internals.Catalog;
        var vorhanden = katalog.Elements.GetDictionary("/Metadata");
        string paket;
        if (vorhanden?.Stream is { } strom)
        {
            strom.TryUnfilter();
            paket = Encoding.UTF8.GetString(strom.Value);
        }
        else
        {
            paket = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
                    "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>";
        }
        var ende = paket.LastIndexOf("</rdf:RDF>", StringComparison.Ordinal);
        if (ende < 0)
            throw new InvalidOperationException("Die XMP-Metadaten enthalten kein rdf:RDF.");
        paket = paket.Insert(ende, string.Join("\n", _xmp) + "\n");

        var metadaten = new PdfDictionary(_dokument);
        metadaten.Elements.SetName("/Type", "/Metadata");
        metadaten.Elements.SetName("/Subtype", "/XML");
        metadaten.CreateStream(Encoding.UTF8.GetBytes(paket));
        _dokument.Internals.AddObject(metadaten);
        katalog.Elements["/Metadata"] = metadaten.Reference;
    }
}
