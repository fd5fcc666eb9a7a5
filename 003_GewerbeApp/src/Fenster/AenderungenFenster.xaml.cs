/*
 * Shows release notes: the constructor sets the title and a subtitle naming the running version,
 * then binds the given version entries to the list.
 */
using System.Collections.Generic;
using System.Windows;
using Gewerbe.Core.Hilfe;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Änderungsprotokoll in Klartext.
/// </summary>
public partial class AenderungenFenster : Window
{
    public AenderungenFenster(IReadOnlyList<Versionshinweis> versionen)
    {
        InitializeComponent();
        Titel.Text = "Was ist neu in Obtelix?";
        Untertitel.Text = $"Sie verwenden Version {Oberflaeche.Produkt.Version}.";
        Versionen.ItemsSource = versionen;
    }
}
