/*
 * The exception for a broken business rule, with a message meant for the user, and its subclasses
 * for a forbidden status change and for a locked (GoBD) document. Core and Data throw them; the
 * App's SeiteViewModel.SicherAsync catches them and shows the message as a hint.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>Eine Eingabe oder Aktion verletzt eine fachliche Regel; die Meldung ist für den Anwender.</summary>
public class GeschaeftsregelException : Exception
{
    public GeschaeftsregelException(string meldung) : base(meldung) { }
    public GeschaeftsregelException(string meldung, Exception innere) : base(meldung, innere) { }
}

/// <summary>Ein Status darf von seinem jetzigen Stand aus nicht so geändert werden.</summary>
public class UngueltigerStatusuebergangException : GeschaeftsregelException
{
    public UngueltigerStatusuebergangException(string meldung) : base(meldung) { }
}

/// <summary>Ein festgeschriebener Beleg (GoBD) darf weder geändert noch gelöscht werden.</summary>
public class BelegFestgeschriebenException : GeschaeftsregelException
{
    public BelegFestgeschriebenException(string nummer)
        : base($"Beleg {nummer} ist festgeschrieben und kann nicht mehr geändert oder gelöscht werden.") { }
}
