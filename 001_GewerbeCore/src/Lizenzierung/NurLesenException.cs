using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>Abgelehnte Aenderung im Nur-Lesen-Modus.</summary>
public sealed class NurLesenException(string meldung) : GeschaeftsregelException(meldung);
