/*
 * Validates an XML e-invoice against a scenario registry that is read lazily from a rule folder.
 * The document is parsed with DTDs and external resolution switched off. The first scenario whose
 * match expression holds is chosen; its XML schema is checked, and only if that finds no error do
 * its Schematron files run, in registry order, under one shared cancellation deadline. Schema sets
 * and rule files are cached per file name as PublicationOnly Lazy values, so a failed build is
 * retried on the next use. Findings get levels, with registry overrides taking precedence, and
 * then form an ERechnungPruefung.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Gewerbe.Core.Finanzen;
using Wmhelp.XPath2;

namespace Gewerbe.Documents.Pruefung;

/// <summary>
/// Prüft eine E-Rechnung (XML) nach EN 16931 gegen die Regelwerke im Ordner
/// <see cref="Ordnername"/> — vollständig lokal, <b>ohne eine einzige Netzwerkverbindung</b>.
/// <para>
/// Das Register <c>scenarios.xml</c> bestimmt für jedes Dokument das passende Szenario:
/// zuerst die Prüfung gegen das XML-Schema, danach die Schematron-Regeldateien in der
/// angegebenen Reihenfolge. Die Stufe einzelner Regeln lässt sich dort überschreiben.
/// </para>
/// </summary>
public sealed class ERechnungPruefer
{
    /// <summary>
    /// All registry element lookups are qualified with this namespace, so registry elements in any
    /// other namespace are not found.
    /// </summary>
    private static readonly XNamespace S = "http://www.xoev.de/de/validator/framework/1/scenarios";

    /// <summary>
    /// The same bound also caps the characters that both XmlReaders accept.
    /// </summary>
    private const long MaxBytes = 50L * 1024 * 1024;

    /// <summary>Höchstdauer der Schematron-Prüfung eines Dokuments; danach wird sie mit einer
    /// Meldung abgebrochen.</summary>
    public static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(30);

    /// <summary>Der Ordner neben der Anwendung, in dem das Register 'scenarios.xml' und die
    /// Prüfregeln liegen.</summary>
    public const string Ordnername = "Pruefregeln";

    /// <summary>
    /// Built on the first access to Standard. A missing registry yields null, and that null stays
    /// cached for the life of the process, so a folder added later is only noticed after a restart.
    /// </summary>
    private static readonly Lazy<ERechnungPruefer?> StandardInstanz = new(() =>
    {
        var ordner = Path.Combine(AppContext.BaseDirectory, Ordnername);
        return File.Exists(Path.Combine(ordner, "scenarios.xml")) ? new(ordner) : null;
    });

    private readonly string _ordner;
    // Das Register wird erst bei der ersten Verwendung gelesen.
    private readonly Lazy<(string Regelwerk, List<Szenario> Szenarien)> _konfiguration;
    /// <summary>
    /// Both caches are keyed by the file name exactly as written in the registry, relative to
    /// _ordner.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<SchematronXslt>> _regeln = new();
    private readonly ConcurrentDictionary<string, Lazy<XmlSchemaSet>> _schemas = new();

    public ERechnungPruefer(string regelOrdner)
    {
        _ordner = regelOrdner;
        // With PublicationOnly, an exception while reading the registry is not kept, so the next
        // access to Regelwerk or Pruefe reads scenarios.xml again.
        _konfiguration = new(LadeSzenarien, LazyThreadSafetyMode.PublicationOnly);
    }

    /// <summary>Die mit dem Tool ausgelieferte Instanz, oder <c>null</c>, wenn keine
    /// Prüfvorschriften daliegen — der Aufrufer kann dann abschalten, statt an einer
    /// leeren Datei zu rechnen.</summary>
    public static ERechnungPruefer? Standard => StandardInstanz.Value;

    /// <summary>Die Bezeichnung der Regelumgebung, die <see cref="Pruefe"/> anwendet — aus dem
    /// Register, ohne den Vorsatz 'Validator Configuration '.</summary>
    public string Regelwerk => _konfiguration.Value.Regelwerk;

    /// <summary>Lädt Schema und Regeln des ersten CII-Szenarios vorab, damit die erste
    /// E-Rechnung nicht auf deren Übersetzung wartet.</summary>
    public void Vorwaermen()
    {
        // Only the first scenario whose name contains "CII" (ordinal, case-sensitive) is warmed.
        // If no name matches, nothing is loaded and the first check bears the cost.
        foreach (var szenario in _konfiguration.Value.Szenarien.Where(s => s.Name.Contains("CII", StringComparison.Ordinal)).Take(1))
        {
            if (szenario.Schema is { } schema)
                Schema(schema);
            foreach (var datei in szenario.Regeldateien)
                Regeln(datei);
        }
    }

    public ERechnungPruefung Pruefe(byte[] xml)
    {
        // The message shows 50, computed as MaxBytes / 1,048,576. The dash as scenario name makes
        // the result count as failed even though the message is only a Hinweis.
        if (xml.Length > MaxBytes)
            return Ergebnis("–", [new("PRUEFUNG", PruefStufe.Hinweis,
                $"Die Datei ist zu groß für die Formatprüfung (über {MaxBytes / (1024 * 1024)} MB).")]);

        XmlDocument dokument;
        try
        {
            // A null resolver on both the document and the reader, together with prohibited DTDs,
            // means parsing fetches nothing. PreserveWhitespace keeps text nodes exactly as
            // written for the Schematron step.
            dokument = new() { PreserveWhitespace = true, XmlResolver = null };
            using var eingabe = new MemoryStream(xml);
            using var leser = XmlReader.Create(eingabe, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes });
            dokument.Load(leser);
        }
        catch (XmlException e)
        {
            // A DOCTYPE also ends up here, because DtdProcessing.Prohibit raises an XmlException
            // for it.
            return Ergebnis("–", [new("XML", PruefStufe.Fehler, "Die Datei ist kein gültiges XML: " + e.Message, $"Zeile {e.LineNumber}")]);
        }

        var wurzel = dokument.CreateNavigator()!;
        var leer = new Dictionary<XmlQualifiedName, object>();
        // Scenarios are tried in registry order and the first whose boolean(...) expression
        // returns true wins, so their order in scenarios.xml decides between overlapping matches.
        var szenario = _konfiguration.Value.Szenarien.FirstOrDefault(
            s => s.Treffer.Evaluate(new NodeProvider(wurzel), leer) is true);
        if (szenario is null)
            return Ergebnis("–", [new("SZENARIO", PruefStufe.Fehler,
                "Kein passendes Prüfszenario: Das Dokument ist keine E-Rechnung nach EN 16931 " +
                "(XRechnung 3.0, ZUGFeRD/Factur-X ab Profil EN 16931) oder nutzt eine veraltete Version " +
                "(z. B. XRechnung 2.x).")]);

        var meldungen = new List<PruefMeldung>();
        // A scenario without a schema location skips this step. Schema validation rereads the raw
        // bytes, so line and column in XSD messages refer to the file itself.
        if (szenario.Schema is { } xsdDatei)
            meldungen.AddRange(PruefeSchema(xml, Schema(xsdDatei)));
        // Any schema error ends the check before Schematron; schema warnings on their own let it
        // continue.
        if (meldungen.Any(m => m.Stufe == PruefStufe.Fehler))
            return Ergebnis(szenario.Name, meldungen);

        // Eine gemeinsame Zeitgrenze für alle Regeldateien des Szenarios.
        using var frist = new CancellationTokenSource(Zeitlimit);
        // Because the token is shared, a slow early file can leave later files unrun. Exceptions
        // other than cancellation, such as incomplete rules or a missing file, propagate out of
        // Pruefe.
        foreach (var datei in szenario.Regeldateien)
        {
            List<SchematronBefund> befunde;
            try { befunde = Regeln(datei).Pruefe(dokument, frist.Token); }
            catch (OperationCanceledException)
            {
                meldungen.Add(new("PRUEFUNG", PruefStufe.Hinweis,
                    $"Die Formatprüfung wurde nach {Zeitlimit.TotalSeconds:0} Sekunden abgebrochen – das Ergebnis ist unvollständig."));
                break;
            }

            foreach (var befund in befunde)
            {
                // Rules that could not be evaluated become hints, so on their own they never fail
                // the document.
                if (befund.Flag == "auswertungsfehler")
                {
                    meldungen.Add(new("AUSWERTUNG", PruefStufe.Hinweis,
                        $"Die Regel {befund.Id} konnte nicht ausgewertet werden ({befund.Text}).", befund.Ort));
                    continue;
                }
                // A customLevel from the registry overrides the rule's own flag. Otherwise
                // "warning"/"warn" map to Hinweis and "information"/"info" to Auskunft, while any
                // other flag, including null or "fatal", counts as Fehler.
                var stufe = szenario.Stufen.TryGetValue(befund.Id, out var k)
                    ? k
                    : befund.Flag switch { "warning" or "warn" => PruefStufe.Hinweis, "information" or "info" => PruefStufe.Auskunft, _ => PruefStufe.Fehler };
                // The German text is used when PruefTexte knows the id, and the original rule text
                // is kept as the last argument either way.
                meldungen.Add(new(befund.Id, stufe, PruefTexte.Deutsch(befund.Id) ?? befund.Text, befund.Ort, befund.Text));
            }
        }
        return Ergebnis(szenario.Name, meldungen);
    }

    /// <summary>
    /// The check passes only when a scenario matched (the dash marks the early exits) and no
    /// message is a Fehler, so an empty list counts as a pass. Reading Regelwerk here loads the
    /// registry even on those early exits.
    /// </summary>
    private ERechnungPruefung Ergebnis(string szenario, List<PruefMeldung> meldungen) => new(
        meldungen.All(m => m.Stufe != PruefStufe.Fehler) && szenario != "–",
        szenario, Regelwerk, meldungen.OrderBy(m => m.Stufe).ToList());

    /// <summary>Prüft die Datei gegen das XML-Schema des Szenarios. Fehler des Schemas gelten
    /// als <see cref="PruefStufe.Fehler"/>, Warnungen als <see cref="PruefStufe.Hinweis"/>;
    /// ein Syntaxfehler beim Lesen wird ebenfalls als Fehler gemeldet.</summary>
    private static List<PruefMeldung> PruefeSchema(byte[] xml, XmlSchemaSet schemas)
    {
        var meldungen = new List<PruefMeldung>();
        var einstellungen = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema, Schemas = schemas, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes,
        };
        // Every schema error and warning is collected rather than thrown, so one pass reports them
        // all. Severity Error becomes Fehler and anything else becomes Hinweis.
        einstellungen.ValidationEventHandler += (_, e) => meldungen.Add(new("XSD",
            e.Severity == XmlSeverityType.Error ? PruefStufe.Fehler : PruefStufe.Hinweis,
            "Aufbau entspricht nicht dem XML-Schema: " + e.Message, $"Zeile {e.Exception.LineNumber}, Spalte {e.Exception.LinePosition}", e.Message));
        // Reading every node with an empty loop is what drives the validation; nothing is kept
        // from the read itself.
        try { using var leser = XmlReader.Create(new MemoryStream(xml), einstellungen); while (leser.Read()) { } }
        catch (XmlException e)
        {
            // Ein Syntaxfehler bricht das Lesen ab; er wird als Meldung festgehalten statt als Ausnahme.
            meldungen.Add(new("XSD", PruefStufe.Fehler, e.Message, $"Zeile {e.LineNumber}"));
        }
        return meldungen;
    }

    /// <summary>Die übersetzten Schematron-Regeln einer Datei, einmal geladen und danach
    /// wiederverwendet. Unvollständig geladene Regeln gelten als Fehler.</summary>
    private SchematronXslt Regeln(string datei) => _regeln.GetOrAdd(datei, d => new Lazy<SchematronXslt>(() =>
    {
        // If loading fails or the check below throws, PublicationOnly caches nothing, so the next
        // call retries and raises the exception to Pruefe's caller again.
        var dok = XDocument.Load(Path.Combine(_ordner, d));
        var regeln = new SchematronXslt(dok);
        // The message lists at most the first three load errors.
        if (regeln.Ladefehler.Count > 0)
            throw new InvalidOperationException("Prüfregeln " + d + " unvollständig geladen: " + string.Join("; ", regeln.Ladefehler.Take(3)));
        return regeln;
    }, LazyThreadSafetyMode.PublicationOnly)).Value;

    private XmlSchemaSet Schema(string datei) => _schemas.GetOrAdd(datei, d => new Lazy<XmlSchemaSet>(() =>
    {
        // During compilation, LokalerResolver refuses every import or include that is not a file
        // URI.
        var satz = new XmlSchemaSet { XmlResolver = new LokalerResolver() };
        var zielname = Path.GetFullPath(Path.Combine(_ordner, d));
        // Schemadateien mit DOCTYPE werden vorab mit erlaubter DTD eingelesen; gesucht wird
        // im Ordner oberhalb dessen, in dem das Zielschema liegt.
        var regelordner = Path.GetDirectoryName(zielname)!;
        // Example: for the target Pruefregeln/a/b/x.xsd, regelordner is …/a/b and examples is …/a,
        // and the whole subtree of …/a is scanned.
        var examples = Path.GetDirectoryName(regelordner)!;
        // Each .xsd in that tree is read completely as text to look for a DOCTYPE. Matching files
        // are added first, with DTD parsing on but no resolver, so nothing external is loaded for
        // them.
        foreach (var xsd in Directory.GetFiles(examples, "*.xsd", SearchOption.AllDirectories).Where(
                     x => File.ReadAllText(x).Contains("<!DOCTYPE", StringComparison.Ordinal)))
        {
            using var r = XmlReader.Create(xsd, new() { DtdProcessing = DtdProcessing.Parse, XmlResolver = null });
            satz.Add(null, r);
        }
        satz.Add(null, zielname);
        // Compile throws on unresolved or conflicting definitions, which leaves nothing in the
        // cache.
        satz.Compile();
        return satz;
    }, LazyThreadSafetyMode.PublicationOnly)).Value;

    /// <summary>
    /// In each scenario, the namespace elements supply the prefixes for its match expression, its
    /// customLevel lists map whitespace-separated rule ids to levels, and its Schematron locations
    /// keep their registry order.
    /// </summary>
    private (string Regelwerk, List<Szenario> Szenarien) LadeSzenarien()
    {
        var register = XDocument.Load(Path.Combine(_ordner, "scenarios.xml"));
        var szenarien = new List<Szenario>();
        foreach (var element in register.Root!.Elements(S + "scenario"))
        {
            var namensraeume = new XmlNamespaceManager(new NameTable());
            foreach (var namensraum in element.Elements(S + "namespace"))
                namensraeume.AddNamespace(namensraum.Attribute("prefix")!.Value, namensraum.Value.Trim());

            var stufen = new Dictionary<string, PruefStufe>();
            // Null separators split on any whitespace. A later customLevel for the same id
            // overwrites an earlier one, and levels other than warning and information become
            // Fehler.
            foreach (var c in element.Descendants(S + "customLevel"))
                foreach (var id in c.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                    stufen[id] = c.Attribute("level")!.Value switch
                    {
                        "warning" => PruefStufe.Hinweis, "information" => PruefStufe.Auskunft, _ => PruefStufe.Fehler,
                    };

            // The name and match elements are required, and the null-forgiving access throws if
            // either is absent; the match text is wrapped in boolean() so that evaluating it
            // yields a bool. A validateWithSchematron element without a location makes First
            // throw.
            szenarien.Add(new(element.Element(S + "name")!.Value.Trim(),
                XPath2Expression.Compile("boolean(" + element.Element(S + "match")!.Value.Trim() + ")", namensraeume),
                element.Element(S + "validateWithXmlSchema")?.Descendants(S + "location").FirstOrDefault()?.Value.Trim(),
                [.. element.Elements(S + "validateWithSchematron").Select(v => v.Descendants(S + "location").First().Value.Trim())],
                stufen));
        }
        // A registry name "Validator Configuration X" yields "X"; without a name element the
        // Regelwerk is empty.
        return ((register.Root.Element(S + "name")?.Value.Trim() ?? "").Replace("Validator Configuration ", "", StringComparison.Ordinal), szenarien);
    }

    /// <summary>
    /// Treffer is compiled once with the scenario's prefixes and reused for every document.
    /// </summary>
    private sealed record Szenario(string Name, XPath2Expression Treffer, string? Schema,
        IReadOnlyList<string> Regeldateien, IReadOnlyDictionary<string, PruefStufe> Stufen);
}

/// <summary>Lässt beim Übersetzen der Schemata nur lokale Dateien zu; jeder andere Verweis
/// wird abgelehnt.</summary>
internal sealed class LokalerResolver : XmlUrlResolver
{
    /// <summary>
    /// Any non-file URI, such as http or https, throws here, which makes schema compilation fail
    /// rather than fetch anything.
    /// </summary>
    public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn) =>
        absoluteUri.IsFile
            ? base.GetEntity(absoluteUri, role, ofObjectToReturn)
            : throw new XmlException("Externer Verweis nicht erlaubt: " + absoluteUri);
}
