/*
 * Holds the objects the preview binds to. Each page carries its image, its size and its list of
 * markers, and each marker carries a field, the value it was found with and a rectangle in the
 * same units as the page size. The names and colours come from the static helpers of
 * BelegVorschauModell, and the generated observable properties for a marker's active state and a
 * page's markers notify the view when they change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Gewerbe.Core.Finanzen;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Gewerbe.App.Oberflaeche
{
    ///<summary>
    /// Ein Feld, das im Vorschaubild markiert ist.
    /// </summary>
    public sealed partial class VorschauMarkierung : ObservableObject
    {
        private readonly BelegFeld _feld;
        private readonly string _wert;
        private readonly double _x;
        private readonly double _y;
        private readonly double _breite;
        private readonly double _hoehe;

        /// <summary>
        /// The toolkit generates Aktiv with change notification; the marker template's trigger
        /// draws a border 3 thick while it is true.
        /// </summary>
        [ObservableProperty]
        private bool _aktiv;

        public VorschauMarkierung(BelegFeld feld, string wert, double x, double y, double breite, double hoehe)
        {
            _feld = feld;
            _wert = wert;
            _x = x;
            _y = y;
            _breite = breite;
            _hoehe = hoehe;
        }

        public BelegFeld Feld => _feld;

        public string Name => BelegVorschauModell.Name(_feld);

        public string Tooltip => $"{Name}: {_wert}";

        /// <summary>
        /// X, Y, Breite and Hoehe place the marker on the page Canvas in the units of the page's
        /// Breite and Hoehe.
        /// </summary>
        public double X => _x;

        public double Y => _y;

        public double Breite => _breite;

        public double Hoehe => _hoehe;

        public Brush Fuellung => BelegVorschauModell.Fuellung(_feld);

        // Kräftig und dunkel, auf jedem Beleg lesbar.
        public Brush Rand => BelegVorschauModell.Randfarbe(_feld);
    }

    /// <summary>
    /// Eine Seite des Belegs als Vorschaubild.
    /// </summary>
    public sealed partial class VorschauSeite : ObservableObject
    {
        private readonly int _index;
        private readonly System.Windows.Media.Imaging.BitmapSource _bild;
        private readonly double _breite;
        private readonly double _hoehe;

        [ObservableProperty]
        private IReadOnlyList<VorschauMarkierung> _markierungen;

        public VorschauSeite(int index, System.Windows.Media.Imaging.BitmapSource bild, double breite, double hoehe)
        {
            _index = index;
            _bild = bild;
            _breite = breite;
            _hoehe = hoehe;
            // Starts as an empty array, so a new page shows no markers until a list is set.
            _markierungen = Array.Empty<VorschauMarkierung>();
        }

        public int Index => _index;

        public System.Windows.Media.Imaging.BitmapSource Bild => _bild;

        public double Breite => _breite;

        public double Hoehe => _hoehe;
    }

    /// <summary>
    /// Ein Eintrag der Legende: ein Belegfeld mit seiner Farbe und ob es im Beleg gefunden wurde.
    /// </summary>
    public sealed record FeldLegende(BelegFeld Feld, string Name, Brush Farbe, bool Gefunden)
    {
        /// <summary>
        /// Fields that were not found get a tooltip that asks for a check.
        /// </summary>
        public string Tooltip => Gefunden ? $"{Name}: im Beleg markiert" : $"{Name}: steht so nicht auf dem Beleg – bitte prüfen";
    }

    /// <summary>
    /// Ein aus der Vorschau übernommener Wert für ein Belegfeld.
    /// </summary>
    public sealed record VorschauUebernahme(BelegFeld Feld, object Wert);
}
