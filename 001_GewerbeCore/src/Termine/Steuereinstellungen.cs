namespace Gewerbe.Core.Termine;

/// <summary>
/// Steuerliche Einstellungen: Kleinunternehmerregelung, Gewerbe,
/// Vorauszahlungen, Rhythmus der Umsatzsteuer-Voranmeldung,
/// Dauerfristverlängerung und Steuerberatung.
/// </summary>
public sealed record SteuerEinstellungen(
    bool Kleinunternehmer, bool Gewerbe, bool EstVorauszahlung, bool GewStVorauszahlung,
    UstVoranmeldung Voranmeldung, bool Dauerfristverlaengerung, bool MitSteuerberatung);
