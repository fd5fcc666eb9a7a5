/*
 * Extension methods on Rechtsform turn the chosen legal form into fixed rules, with no state
 * beyond the Auswahl list. Anzeige looks its label up in that list, so a form missing there makes
 * First throw instead of returning a default. The predicates build on one another: BrauchtRegister
 * uses IstKapitalgesellschaft, and KannRegisterHaben widens BrauchtRegister by the GbR. Across the
 * six listed forms, each falls into exactly one group: HatInhaber for the three owner-run forms,
 * HatGesellschafter for the GbR, or IstKapitalgesellschaft for UG and GmbH. FesteTaetigkeitsart
 * and Firmenzusatz are plain switches whose default arm covers every form not named.
 */

namespace Gewerbe.Core.Profil;

/// <summary>
/// Regeln, die aus der gewählten Rechtsform folgen: was sie ist, wer in sie
/// gehört, ob ein Register dazugehört, und welche Tätigkeitsart sie zwingt.
/// </summary>
public static class RechtsformRegeln
{
    /// <summary>Die Bezeichnung, wie sie überall erscheint – ihre einzige Heimat,
    /// damit der Entwurf und der Jahresabschluss nicht von ihr abweichen können.</summary>
    public static string Anzeige(this Rechtsform r) =>
        Auswahl.First(a => a.Key == r).Value;

    /// <summary>Die wählbaren Werte mit ihrer Bezeichnung, in Wahl-Reihenfolge.</summary>
    public static IReadOnlyList<KeyValuePair<Rechtsform, string>> Auswahl { get; } =
        [
            new KeyValuePair<Rechtsform, string>(Rechtsform.Einzelunternehmen, "Einzelunternehmen (Gewerbe)"),
            new KeyValuePair<Rechtsform, string>(Rechtsform.Freiberufler, "Freiberufler/in"),
            new KeyValuePair<Rechtsform, string>(Rechtsform.EingetragenerKaufmann, "Eingetragene/r Kaufmann/Kauffrau (e.K.)"),
            new KeyValuePair<Rechtsform, string>(Rechtsform.GbR, "GbR – Gesellschaft bürgerlichen Rechts"),
            new KeyValuePair<Rechtsform, string>(Rechtsform.UG, "UG (haftungsbeschränkt)"),
            new KeyValuePair<Rechtsform, string>(Rechtsform.GmbH, "GmbH"),
        ];

    /// <summary>Die Rechtsform hat einen Inhaber – das Einzelunternehmen, der
    /// Freiberufler und die eingetragene Kauffrau.</summary>
    public static bool HatInhaber(this Rechtsform r) => r is Rechtsform.Einzelunternehmen
        or Rechtsform.Freiberufler or Rechtsform.EingetragenerKaufmann;

    /// <summary>
    /// Only the GbR counts as having partners. Among the listed forms it is also the only one where
    /// FesteTaetigkeitsart returns null, and the only one where KannRegisterHaben is true while
    /// BrauchtRegister is false.
    /// </summary>
    public static bool HatGesellschafter(this Rechtsform r) => r == Rechtsform.GbR;

    /// <summary>
    /// UG and GmbH count as capital companies. BrauchtRegister, and through it KannRegisterHaben,
    /// build on this check, so adding a form here also makes it require and allow a register. Both
    /// forms also have a Firmenzusatz.
    /// </summary>
    public static bool IstKapitalgesellschaft(this Rechtsform r) =>
        r is Rechtsform.UG or Rechtsform.GmbH;

    /// <summary>
    /// Die Rechtsform verlangt einen Registereintrag – die eingetragene
    /// Kauffrau und die Kapitalgesellschaften.
    /// </summary>
    public static bool BrauchtRegister(this Rechtsform r) =>
        r == Rechtsform.EingetragenerKaufmann || IstKapitalgesellschaft(r);

    /// <summary>
    /// Kann die Rechtsform ein Register haben? Neben den Formen, die eines
    /// brauchen, auch die GbR.
    /// Ob es tatsächlich dabei sitzt, sagt <see cref="RechtsformProfil.HatRegister"/>;
    /// diese Frage sagt nur, ob sie gestellt werden darf.
    /// </summary>
    public static bool KannRegisterHaben(this Rechtsform r) =>
        BrauchtRegister(r) || r == Rechtsform.GbR;

    /// <summary>
    /// Die Tätigkeitsart, die die Rechtsform festlegt: freiberuflich beim
    /// Freiberufler, keine feste bei der GbR, sonst Gewerbe.
    /// </summary>
    public static Taetigkeitsart? FesteTaetigkeitsart(this Rechtsform r) => r switch
    {
        Rechtsform.Freiberufler => Taetigkeitsart.Freiberuflich,
        // Die GbR kann beides sein – die Wahl bleibt beim Anwender.
        Rechtsform.GbR => null,
        _ => Taetigkeitsart.Gewerbe,
    };

    /// <summary>
    /// Der Rechtsformzusatz, den der Firmenname trägt, und die Schreibweisen,
    /// an denen er im Namen erkannt wird. Formen ohne solchen Zusatz liefern null.
    /// </summary>
    public static (string Pflicht, string[] Alternativen)? Firmenzusatz(this Rechtsform r) =>
        r switch
        {
            Rechtsform.EingetragenerKaufmann => ("e.K.",
                ["e.K.", "e. K.", "e.Kfm.", "e.Kfr.", "eingetragener Kaufmann",
                 "eingetragene Kauffrau"]),
            Rechtsform.UG => ("UG (haftungsbeschränkt)",
                ["UG (haftungsbeschränkt)", "Unternehmergesellschaft (haftungsbeschränkt)"]),
            Rechtsform.GmbH => ("GmbH",
                ["GmbH", "Gesellschaft mit beschränkter Haftung"]),
            _ => null
        };
}
