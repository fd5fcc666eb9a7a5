using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>Ein Prüfhinweis mit seiner Schwere und dem Text.</summary>
public sealed record Pruefhinweis(PruefSchwere Schwere, string Text);
