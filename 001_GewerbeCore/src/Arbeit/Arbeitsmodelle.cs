/*
 * Billing state of recorded working time, and the contract that turns a LeistungsnachweisDruck
 * into PDF bytes.
 */
namespace Gewerbe.Core.Arbeit;

/// <summary>Stand der Abrechnung einer Arbeitszeit.</summary>
public enum ArbeitStatus
{
    Unabgerechnet,
    Abgerechnet,
    NichtAbrechenbar
}

/// <summary>
/// Vertrag des Leistungsnachweis-PDF-Bauwerks.
/// </summary>
public interface ILeistungsnachweisPdf
{
    /// <summary>Erzeugt den Leistungsnachweis als PDF-Bytes.</summary>
    byte[] Erzeuge(LeistungsnachweisDruck druck);
}
