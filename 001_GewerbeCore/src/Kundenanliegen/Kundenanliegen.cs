namespace Gewerbe.Core.Kundenanliegen;

/// <summary>Über welchen Weg das Anliegen einging.</summary>
public enum Kanal
{
    /// <summary>Telefonanruf.</summary>
    Telefon,

    /// <summary>E-Mail-Anfrage.</summary>
    EMail,

    /// <summary>Besuch vor Ort.</summary>
    VorOrt,

    /// <summary>Kontaktformular auf der Website.</summary>
    Website,

    /// <summary>Andere Eingangswege.</summary>
    Sonstiges,
}

/// <summary>Wie dringend ein Anliegen erledigt werden soll.</summary>
public enum Prioritaet
{
    /// <summary>Kann abgewartet werden.</summary>
    Niedrig,

    /// <summary>Übliche Bearbeitung.</summary>
    Normal,

    /// <summary>Bevorzugt vor normalen Anliegen.</summary>
    Hoch,

    /// <summary>Soll sehr bald bearbeitet werden.</summary>
    Dringend,
}

/// <summary>Wo ein Anliegen in seiner Bearbeitung steht.</summary>
public enum AnliegenStatus
{
    /// <summary>Neu eingegangen, noch nicht bearbeitet.</summary>
    Neu,

    /// <summary>Wird gerade bearbeitet.</summary>
    InBearbeitung,

    /// <summary>Wartet auf Antwort oder Mitwirkung des Kunden.</summary>
    WartetAufKunde,

    /// <summary>Abgeschlossen.</summary>
    Erledigt,

    /// <summary>Nicht erfüllbar oder aus anderen Gründen beendet.</summary>
    Abgelehnt,
}
