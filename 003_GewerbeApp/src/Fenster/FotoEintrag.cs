using System.Windows;
using Microsoft.Win32;

namespace Gewerbe.App.Fenster;

using Data.Infrastruktur;
using Core.Allgemein;

/// <summary>Ein Foto mit optionaler Bildunterschrift.</summary>
public sealed record FotoEintrag(string Titel, byte[] Bild);
