/*
 * Records where an archived file lies after a move, as an entity that points to the file's id. The
 * constructor refuses an empty id and a blank path, and Archivdatei.AblagePfad prefers this path
 * over the original one.
 */
namespace Gewerbe.Core.Protokoll;

/// <summary>Der neue Ablageort einer Archivdatei nach einem Umzug.</summary>
public sealed class Archivablage : Allgemein.Entitaet
{
    /// <summary>
    /// The parameterless constructor is private, so outside code can only create instances through
    /// the checking constructor.
    /// </summary>
    private Archivablage()
    {
    }

    /// <summary>Neuer Ablageort einer Archivdatei.</summary>
    public Archivablage(Guid archivdateiId, string relativerPfad, DateTime umgezogenAmUtc)
    {
        if (archivdateiId == Guid.Empty)
        {
            throw new ArgumentException("Archivdatei fehlt.", nameof(archivdateiId));
        }

        if (string.IsNullOrWhiteSpace(relativerPfad))
        {
            throw new ArgumentException("Ablageort fehlt.", nameof(relativerPfad));
        }

        ArchivdateiId = archivdateiId;
        RelativerPfad = relativerPfad;
        UmgezogenAm = umgezogenAmUtc;
    }

    public Guid ArchivdateiId { get; private set; }

    /// <summary>Der Ablageort im Archivpfad.</summary>
    public string RelativerPfad { get; private set; } = "";

    public DateTime UmgezogenAm { get; private set; }
}
