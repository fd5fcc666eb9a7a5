using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Zeile der Nummernkreis-Tabelle: Schlüssel mit Vorschau der nächsten Nummer.</summary>
public sealed record NummernkreisInfo(
    string Schluessel,
    string Bezeichnung,
    string Muster,
    bool JaehrlichZuruecksetzen,
    int LetzteNummer,
    string Vorschau);
