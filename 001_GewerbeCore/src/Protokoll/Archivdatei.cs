/*
 * Describes one archived file: the record it belongs to, where it lies, its name, type, size,
 * hash, kind, and the date until which it must be kept. After a move, the path in its Archivablage
 * replaces the original path.
 */
namespace Gewerbe.Core.Protokoll;

public sealed class Archivdatei : Allgemein.Entitaet
{
    private Archivdatei()
    {
    }

    /// <summary>Eine archivierte Datei zu einem Bezug.</summary>
    public Archivdatei(
        string bezugTyp, Guid bezugId, string relativerPfad, string dateiname, string mimeType,
        long groesse, string sha256, DateTime archiviertAmUtc, ArchivArt art, DateOnly aufbewahrenBis)
    {
        // Every argument is stored as given, without checks. Ablage is not set here, so AblagePfad
        // starts out as RelativerPfad.
        BezugTyp = bezugTyp;
        BezugId = bezugId;
        RelativerPfad = relativerPfad;
        Dateiname = dateiname;
        MimeType = mimeType;
        Groesse = groesse;
        Sha256 = sha256;
        ArchiviertAm = archiviertAmUtc;
        Art = art;
        AufbewahrenBis = aufbewahrenBis;
    }

    public string BezugTyp { get; private set; } = "";

    public Guid BezugId { get; private set; }

    public string RelativerPfad { get; private set; } = "";

    public string Dateiname { get; private set; } = "";

    public string MimeType { get; private set; } = "";

    public long Groesse { get; private set; }

    public string Sha256 { get; private set; } = "";

    /// <summary>
    /// The value is stored as passed in; its DateTimeKind is not checked.
    /// </summary>
    public DateTime ArchiviertAm { get; private set; }

    public ArchivArt Art { get; private set; }

    public DateOnly AufbewahrenBis { get; private set; }

    /// <summary>Der neue Ort nach einem Umzug; null, wenn die Datei nicht umgezogen ist.</summary>
    public Archivablage? Ablage { get; private set; }

    /// <summary>Der wirksame Ort im Archivpfad – ohne Umzug der ursprüngliche Pfad.</summary>
    public string AblagePfad => Ablage?.RelativerPfad ?? RelativerPfad;
}
