using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Fenster;

/// <summary>Was das Fenster zurückgibt.</summary>
public sealed record TerminErgebnis(TerminAktion Aktion, Gewerbe.Core.Termine.TerminDaten Daten);
