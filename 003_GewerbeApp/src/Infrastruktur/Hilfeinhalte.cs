/*
 * Holds the help topics of this installation and opens the help dialog at a topic, or the dialog
 * with the third-party licences shipped beside the program. HilfeViewModel calls it;
 * DienstKonfiguration registers it.
 */
using System.IO;
using Gewerbe.Core.Hilfe;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Die Hilfethemen dieser Installation und die Lizenzen der mitgelieferten Komponenten.</summary>
public sealed class Hilfeinhalte(Datenpfade pfade, IDialogService dialoge)
{
    public IReadOnlyList<Hilfethema> Themen { get; } = Hilfethemen.Alle(new HilfeKontext(pfade.Basis));

    /// <summary>Öffnet die Hilfe beim Thema mit dem Schlüssel.</summary>
    public void Zeige(string schluessel) => dialoge.Hilfe(Themen, schluessel);

    /// <summary>Zeigt die Drittanbieter-Lizenzen aus dem Ordner neben dem Programm.</summary>
    public void Lizenzen()
    {
        var ordner = Path.Combine(AppContext.BaseDirectory, Drittanbieter.Ordner);
        var datei = Path.Combine(ordner, Drittanbieter.Datei);
        dialoge.Lizenzen(File.Exists(datei) ? Drittanbieter.Lese(File.ReadAllText(datei)) : [], ordner);
    }
}
