/*
 * Carries the data for a new customer history entry, without a time.
 */
using System;

namespace Gewerbe.Core.Kunden;

public sealed record KundenEreignis(
    Guid KundeId,
    EreignisTyp Typ,
    string Titel,
    string? Details = null,
    string? BezugTyp = null,
    Guid? BezugId = null);
