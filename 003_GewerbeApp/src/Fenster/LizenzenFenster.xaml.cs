/*
 * Records pairing a third-party component with its license links; HatPakete tells whether it lists
 * any packages.
 */
using Gewerbe.Core.Hilfe;
using System.Collections.Generic;

namespace Gewerbe.App.Fenster;

public sealed record LizenzLink(string Komponente, string Bezeichnung, string Datei);

public sealed record LizenzEintrag(Drittanbieterkomponente Komponente, IReadOnlyList<LizenzLink> Links)
{
    public bool HatPakete => Komponente.Pakete.Count > 0;
}
