/*
 * Kind of user message; Fehler is value 0 and thus the default.
 */
namespace Gewerbe.Core.Hilfe;

/// <summary>Was für eine Mitteilung ein Benutzer geschrieben hat.</summary>
public enum FeedbackArt
{
    Fehler,
    Vorschlag,
    Frage,
    Lob,
}
