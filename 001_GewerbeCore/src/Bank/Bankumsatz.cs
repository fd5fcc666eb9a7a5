/*
 * Holds a statement line as read (GelesenerUmsatz), a candidate open item it may pay
 * (AbgleichKandidat) and the stored Bankumsatz with its duplicate hash and its link to an invoice,
 * payment or booking. KontoauszugLeser, Kontoauszug and BankService use them.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Bank;

/// <summary>Eine Zeile eines eingelesenen Kontoauszugs, noch ohne Speicherung.</summary>
public sealed record GelesenerUmsatz(
    string? Konto,
    DateOnly Buchungsdatum,
    DateOnly? Valuta,
    decimal Betrag,
    string Waehrung,
    string Name,
    string? Iban,
    string Verwendungszweck,
    string? Referenz);

/// <summary>Ein offener Posten, den ein Umsatz bezahlen könnte, mit Punktzahl und Begründung.</summary>
public sealed record AbgleichKandidat(
    string Art,
    Guid Id,
    string Nummer,
    string Partner,
    decimal Betrag,
    int Punkte,
    string Grund,
    bool IstSicher);

/// <summary>Ein gespeicherter Kontoumsatz und seine Zuordnung zu Rechnung, Zahlung oder Buchung.</summary>
public sealed class Bankumsatz : Entitaet
{
    private Bankumsatz() { }

    public Bankumsatz(GelesenerUmsatz u, string hash, Guid importId)
    {
        Hash = hash;
        ImportId = importId;
        Konto = NormalisiereKonto(u.Konto);
        Buchungsdatum = u.Buchungsdatum;
        Valuta = u.Valuta;
        Betrag = u.Betrag;
        Waehrung = u.Waehrung;
        Name = u.Name;
        Iban = u.Iban is null ? null : NormalisiereKonto(u.Iban);
        Verwendungszweck = u.Verwendungszweck;
        Referenz = string.IsNullOrWhiteSpace(u.Referenz) ? null : u.Referenz.Trim();
    }

    public string Hash { get; private set; } = "";
    public Guid ImportId { get; private set; }
    public string? Konto { get; private set; }
    public DateOnly Buchungsdatum { get; private set; }
    public DateOnly? Valuta { get; private set; }
    public decimal Betrag { get; private set; }
    public string Waehrung { get; private set; } = "EUR";
    public string Name { get; private set; } = "";
    public string? Iban { get; private set; }
    public string Verwendungszweck { get; private set; } = "";
    public string? Referenz { get; private set; }
    public UmsatzStatus Status { get; private set; }
    public string? Notiz { get; private set; }
    public Guid? BelegId { get; private set; }
    public Guid? ZahlungId { get; private set; }
    public Guid? BuchungId { get; private set; }

    /// <summary>Geldeingang: ein positiver Betrag.</summary>
    public bool IstEingang => Betrag > 0;

    public void RechnungZuordnen(Guid belegId, Guid zahlungId)
    {
        Zuruecksetzen();
        (Status, BelegId, ZahlungId) = (UmsatzStatus.Zugeordnet, belegId, zahlungId);
    }

    public void BuchungZuordnen(Guid buchungId)
    {
        Zuruecksetzen();
        (Status, BuchungId) = (UmsatzStatus.Zugeordnet, buchungId);
    }

    public void Ignorieren(string? notiz)
    {
        Zuruecksetzen();
        (Status, Notiz) = (UmsatzStatus.Ignoriert, string.IsNullOrWhiteSpace(notiz) ? null : notiz.Trim());
    }

    public void Zuruecksetzen() =>
        (Status, Notiz, BelegId, ZahlungId, BuchungId) = (UmsatzStatus.Offen, null, null, null, null);

    /// <summary>Kontonummer oder IBAN ohne Leerzeichen in Großbuchstaben; leer wird null.</summary>
    public static string? NormalisiereKonto(string? konto) =>
        string.IsNullOrWhiteSpace(konto) ? null : string.Concat(konto.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    /// <summary>Fingerabdruck eines Umsatzes aus Datum, Betrag, Partner und Zweck mit laufender Nummer.</summary>
    public static string BerechneHash(GelesenerUmsatz u, int index) => Pruefsumme(string.Join("\u001f",
        u.Buchungsdatum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        u.Betrag.ToString("0.00", CultureInfo.InvariantCulture), u.Waehrung, u.Name.Trim(),
        NormalisiereKonto(u.Iban) ?? "", u.Verwendungszweck.Trim(), index.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Erweiterter Fingerabdruck, wenn ein Hash mit anderem Konto oder anderer Referenz schon vorkommt.</summary>
    public static string BerechneHash(string hash, string? konto, string? referenz) =>
        Pruefsumme(string.Join("\u001f", hash, konto ?? "", referenz ?? ""));

    private static string Pruefsumme(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
