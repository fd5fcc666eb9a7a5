/*
 * Evaluates a Schematron rule set, compiled to XSLT, against an XML document by compiling its
 * parts into XPath 2.0 expressions and running them directly. The constructor first registers
 * every xsl:function as a process-wide extension function, then builds their bodies, then compiles
 * the global variables and the rule templates; rules that fail to build are listed in Ladefehler.
 * Pruefe binds the instance to the calling thread so that the shared function callbacks resolve
 * this rule set's bodies and globals. It then computes the globals, runs rules in descending
 * priority and turns firing assertions into findings with a whitespace-normalised message and a
 * slash path.
 */
using System.Xml;
using System.Xml.Linq;
using Wmhelp.XPath2;

namespace Gewerbe.Documents.Pruefung
{
  /// <summary>
  /// Führt Schematron-Regeldateien (XSLT-Kompilate) direkt aus.
  /// </summary>
  /// <remarks>
  /// Die Auswertung der Regelausdrücke übernimmt Wmhelp.XPath2, ein externer XSLT-Prozessor ist nicht nötig.
  /// Ausgewertet wird ein Teil von XSLT: Vorlagen mit Regeln, Zusicherungen, Variablen und xsl:function.
  /// </remarks>
  internal sealed class SchematronXslt
  {
    private static readonly System.Xml.Linq.XNamespace Xsl = "http://www.w3.org/1999/XSL/Transform";
    private static readonly System.Xml.Linq.XNamespace Svrl = "http://purl.oclc.org/dsdl/svrl";
    /// <summary>
    /// Namespace of the rule element that the constructor looks for inside each template's
    /// xsl:otherwise.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace Schxslt = "https://doi.org/10.5281/zenodo.1495494";

    #region Struct
    /// <summary>Eine einzelne Zusicherung (assert/report) einer Regel.</summary>
    private sealed record Zusicherung(string Id, string Flag, XPath2Expression Test,
      List<object> Text);

    /// <summary>Eine Schematron-Regel: Kontextausdruck, lokale Variablen, Zusicherungen.</summary>
    private sealed record Regel(int Prioritaet, string Muster, XPath2Expression Auswahl,
      List<(string Name, XPath2Expression Ausdruck)> Variablen, List<Zusicherung> Zusicherungen);

    /// <summary>Anweisung im Rumpf einer xsl:function (XSLT-Subset).</summary>
    private abstract record Anweisung;
    /// <summary>
    /// Anweisungen sets exactly one of Ausdruck, Text or Inhalt: the select expression, a nested
    /// body, or the literal text content.
    /// </summary>
    private sealed record Variable(string Name, XPath2Expression? Ausdruck, string? Text,
      List<Anweisung>? Inhalt) : Anweisung;
    private sealed record Sequenz(XPath2Expression Ausdruck) : Anweisung;
    /// <summary>
    /// A case with a null test stands for any child that is not xsl:when, such as xsl:otherwise,
    /// and is always taken.
    /// </summary>
    private sealed record Fallunterscheidung(List<(XPath2Expression? Test, List<Anweisung> Anweisungen)> Faelle)
      : Anweisung;
    #endregion

    /// <summary>
    /// Set only while Pruefe runs; the callbacks registered in the process-wide FunctionTable read
    /// it to find the current rule set.
    /// </summary>
    [ThreadStatic] private static SchematronXslt? _aktiv;

    /// <summary>Auswertungen derselben Regeldatei laufen nacheinander (gemeinsame globale Werte).</summary>
    private readonly object _sperre = new();
    /// <summary>
    /// Filled only from the root element's prefixed declarations and used for every compile and for
    /// resolving function prefixes.
    /// </summary>
    private readonly System.Xml.XmlNamespaceManager _ns;
    /// <summary>
    /// Top-level variables and params in document order, so each one can use those before it when
    /// evaluated.
    /// </summary>
    private readonly List<(string Name, XPath2Expression Ausdruck)> _globale = [];
    private readonly List<Regel> _regeln = [];
    /// <summary>
    /// Keyed by "{uri}name/arity", the same key under which the callback is registered, and filled
    /// by the deferred actions of RegistriereFunktion.
    /// </summary>
    private readonly Dictionary<string, (List<string> Parameter, List<Anweisung> Anweisungen)> _funktionen = [];
    /// <summary>
    /// Replaced by a fresh dictionary at the start of each evaluation; function calls copy it
    /// rather than writing into it.
    /// </summary>
    private Dictionary<XmlQualifiedName, object?> _globaleWerte = [];

    /// <summary>XSLT-Kompilate, die nicht ausgewertet werden konnten (Regelname, Grund).</summary>
    public List<string> Ladefehler { get; } = [];

    public SchematronXslt(System.Xml.Linq.XDocument xslt)
    {
      // A document without a root element cannot be loaded at all, unlike a single bad rule.
      XElement wurzel = xslt.Root ?? throw new InvalidOperationException("Leere Regeldatei");

      _ns = new System.Xml.XmlNamespaceManager(new System.Xml.NameTable());
      foreach (XAttribute attribut in wurzel.Attributes()
        .Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == System.Xml.Linq.XNamespace.Xmlns))
        _ns.AddNamespace(attribut.Name.LocalName, attribut.Value);

      // The title comes from the first svrl:schematron-output anywhere in the file and is empty if
      // there is none.
      Titel = wurzel.Descendants(Svrl + "schematron-output").FirstOrDefault()
        ?.Attribute("title")?.Value ?? "";

      // Zweistufig: erst alle Funktionen registrieren, dann ihre Rümpfe übersetzen, damit sich
      // Funktionen gegenseitig aufrufen können.
      wurzel.Elements().Where(e => e.Name == Xsl + "function").Select(RegistriereFunktion)
        .ToList().ForEach(rueck => rueck?.Invoke());

      foreach (XElement p in wurzel.Elements().Where(e =>
        e.Name == Xsl + "variable" || e.Name == Xsl + "param"))
      {
        XAttribute? select = p.Attribute("select");
        // Globals without select, and internal ones whose names start with "schxslt", are not
        // compiled.
        if (select == null || p.Attribute("name")!.Value.StartsWith("schxslt", StringComparison.Ordinal))
          continue;

        _globale.Add((p.Attribute("name")!.Value, Kompiliere(select.Value)));
      }

      // Regeln stecken in Vorlagen mit Mode und nicht negativer Priorität.
      foreach (XElement vorlage in wurzel.Elements(Xsl + "template"))
      {
        XAttribute? muster = vorlage.Attribute("match");
        if (muster == null)
          continue;
        XAttribute? priorität = vorlage.Attribute("priority");
        // Only templates with both a mode and a priority count as rules; a priority such as "-1"
        // is skipped.
        if (priorität == null || vorlage.Attribute("mode") == null || priorität.Value.StartsWith('-'))
          continue;
        // The rule element is taken from the first xsl:otherwise found anywhere under the
        // template.
        XElement? regel = vorlage.Descendants(Xsl + "otherwise").FirstOrDefault()?.Element(Schxslt + "rule");
        if (regel == null)
          continue;

        try
        {
          // Template-level variables come first and rule-level ones follow, so later ones can
          // refer to earlier ones.
          List<(string Name, XPath2Expression Ausdruck)> variablen = [];
          foreach (XElement v in vorlage.Elements(Xsl + "variable"))
          {
            XAttribute? select = v.Attribute("select");
            if (select != null)
              variablen.Add((v.Attribute("name")!.Value, Kompiliere(select.Value)));
          }

          List<Zusicherung> zusicherungen = [];
          foreach (XElement eintrag in regel.Elements())
          {
            if (eintrag.Name == Xsl + "variable")
            {
              XAttribute? select = eintrag.Attribute("select");
              // documentUri is left out of the rule variables.
              if (select != null && eintrag.Attribute("name")!.Value != "documentUri")
                variablen.Add((eintrag.Attribute("name")!.Value, Kompiliere(select.Value)));
            }
            else if (eintrag.Name == Xsl + "if")
            {
              // The xsl:if test already decides whether the compiled XSLT emits the element, so
              // failed asserts and successful reports both fire when the test is true. Id defaults
              // to empty and flag to "fatal".
              XElement? report = eintrag.Element(Svrl + "failed-assert") ?? eintrag.Element(Svrl + "successful-report");
              if (report != null)
                zusicherungen.Add(new Zusicherung(report.Attribute("id")?.Value ?? "",
                  report.Attribute("flag")?.Value ?? "fatal",
                  Kompiliere("boolean(" + eintrag.Attribute("test")!.Value + ")"),
                  Textteile(report.Element(Svrl + "text"))));
            }
          }

          // A priority that is not an integer, for example "1.5", makes int.Parse throw, so the
          // rule is recorded as a load error.
          _regeln.Add(new Regel(int.Parse(priorität.Value), regel.Attribute("pattern")!.Value,
            Kompiliere(Auswahl(muster.Value)), variablen, zusicherungen));
        }
        catch (Exception fehler)
        {
          // Any failure in this template drops only this rule; loading continues with the next
          // template.
          Ladefehler.Add($"Regel {muster.Value}: {fehler.Message}");
        }
      }

      // Descending priority. List.Sort is not stable, so rules with equal priority have no fixed
      // relative order, and that decides which of them claims a shared node.
      _regeln.Sort((a, b) => b.Prioritaet.CompareTo(a.Prioritaet));
    }

    /// <summary>Titel der Regeldatei (Attribut title von svrl:schematron-output).</summary>
    public string Titel { get; }

    /// <summary>Anzahl der Zusicherungen, die die Regeldatei insgesamt trägt.</summary>
    public int AnzahlZusicherungen => _regeln.Sum(r => r.Zusicherungen.Count);

    /// <summary>Wertet die Regeldatei gegen ein Dokument aus und liefert die Befunde.</summary>
    public List<SchematronBefund> Pruefe(System.Xml.XmlDocument dokument, CancellationToken ct = default)
    {
      // Serialises evaluations of this instance because _globaleWerte is instance state shared
      // with function callbacks.
      lock (_sperre)
      {
        // Laufzeitumgebung an den Ausführungsthread binden: die Funktionsregistrierung ist
        // prozessweit, die Funktionsdefinitionen aber zu dieser Regeldatei gehörig (mehrere
        // Dokumenttypen in einem Prozess).
        SchematronXslt? frueher = _aktiv;
        // The previous value is restored afterwards, so a nested evaluation of another rule set on
        // the same thread leaves the outer binding intact.
        _aktiv = this;
        try { return PruefeIntern(dokument.CreateNavigator()!, ct); }
        finally { _aktiv = frueher; }
      }
    }

    private List<SchematronBefund> PruefeIntern(System.Xml.XPath.XPathNavigator wurzel, CancellationToken ct)
    {
      // Globale Variablen in ihrer Dokumentreihenfolge; Funktionen sehen die bereits berechneten
      // über _globaleWerte.
      Dictionary<XmlQualifiedName, object?> werte = [];
      // Published before the loop so that functions called from a global expression see the
      // globals computed before it.
      _globaleWerte = werte;
      foreach ((string name, XPath2Expression ausdruck) in _globale)
        werte[new XmlQualifiedName(name)] = Puffer(ausdruck.Evaluate(new NodeProvider(wurzel), werte));

      List<SchematronBefund> befunde = [];
      // Example: two templates of pattern P with priorities 10 and 5 both match node N; only the
      // priority-10 rule checks N, because the later one finds (P, N) already present.
      HashSet<(string Muster, object Knoten)> besucht = [];

      foreach (Regel r in _regeln)
      {
        ct.ThrowIfCancellationRequested();
        // A context expression that yields no node sequence selects nothing.
        if (r.Auswahl.Evaluate(new NodeProvider(wurzel), _globaleWerte) is not XPath2NodeIterator knoten)
          continue;

        // Items that are not navigators, or that have no underlying object to use as a key, are
        // skipped.
        foreach (System.Xml.XPath.XPathItem element in knoten.ToList())
        {
          ct.ThrowIfCancellationRequested();
          if (element is not System.Xml.XPath.XPathNavigator navigator)
            continue;
          object? schluessel = navigator.UnderlyingObject;
          if (schluessel == null)
            continue;
          // Ein Knoten kann von mehreren Vorlagen desselben Musters getroffen werden; je Muster wird
          // er nur einmal geprüft.
          if (!besucht.Add((r.Muster, schluessel)))
            continue;

          // Without local variables the global dictionary is shared directly. Otherwise a copy is
          // made so the locals of one node leak neither into the globals nor into the next node.
          Dictionary<XmlQualifiedName, object?> umfeld = _globaleWerte;
          if (r.Variablen.Count > 0)
          {
            umfeld = new Dictionary<XmlQualifiedName, object?>(_globaleWerte);
            foreach ((string name, XPath2Expression ausdruck) in r.Variablen)
              umfeld[new XmlQualifiedName(name)] = Puffer(ausdruck.Evaluate(new NodeProvider(navigator), umfeld));
          }

          foreach (Zusicherung z in r.Zusicherungen)
          {
            bool ausgelöst;
            // A result that is not exactly true counts as not fired. An exception becomes a
            // finding with flag "auswertungsfehler" and the exception message, and then the next
            // assertion runs.
            try { ausgelöst = z.Test.Evaluate(new NodeProvider(navigator), umfeld) is bool wahr && wahr; }
            catch (Exception fehler) { befunde.Add(new SchematronBefund(z.Id, "auswertungsfehler", fehler.Message, Ort(navigator))); continue; }
            if (!ausgelöst)
              continue;
            // Literal parts are used as is; expression parts are evaluated against the current
            // node with the same variables as the test.
            string text = string.Concat(z.Text.Select(t => t is XPath2Expression e
                ? Convert.ToString(e.Evaluate(new NodeProvider(navigator), umfeld))!
                : (string)t));
            // Runs of whitespace collapse to one space and the ends are trimmed, with a regex time
            // limit; "  Betrag\n   fehlt " becomes "Betrag fehlt".
            befunde.Add(new SchematronBefund(z.Id, z.Flag,
              System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ", default, Gewerbe.Core.Allgemein.Grenzen.Regexzeit).Trim(), Ort(navigator)));
          }
        }
      }

      return befunde;
    }

    /// <summary>
    /// Every expression is compiled against the root's prefixes, so prefixes declared only deeper
    /// in the file cannot be resolved.
    /// </summary>
    private XPath2Expression Kompiliere(string ausdruck)
      => XPath2Expression.Compile(ausdruck, _ns);

    /// <summary>Text mit eingebetteten Ausdrücken (XSLT-Subset der Zusicherungstexte).</summary>
    private List<object> Textteile(XElement? text)
    {
      // No svrl:text means an empty part list and so an empty message.
      List<object> teile = [];
      if (text == null)
        return teile;

      foreach (XNode knoten in text.Nodes())
      {
        if (knoten is XText t)
          teile.Add(t.Value);
        else if (knoten is XElement wert && wert.Name == Xsl + "value-of")
        {
          XAttribute? select = wert.Attribute("select");
          if (select != null)
            // Wie xsl:value-of: die Werte einer Sequenz mit Leerzeichen verbunden.
            teile.Add(Kompiliere($"string-join(for $x in ({select.Value}) return string($x), ' ')"));
        }
      }
      return teile;
    }

    // Die Funktionstabelle ist prozessweit; jede Funktion (Namensraum, Name, Stelligkeit) wird nur
    // einmal eingetragen.
    private static readonly object FunktionsSperre = new();
    /// <summary>
    /// Holds keys of the form "{uri}name/arity" for functions already added to FunctionTable.Inst.
    /// </summary>
    private static readonly HashSet<string> Registriert = [];

    /// <summary>
    /// Registriert eine xsl:function als XPath-Erweiterungsfunktion. Der Rumpf wird erst von der
    /// zurückgegebenen Aktion übersetzt.
    /// </summary>
    private Action? RegistriereFunktion(XElement funktion)
    {
      string qname = funktion.Attribute("name")!.Value;
      // The rule set's internal helper functions are not registered and get no body.
      if (qname.StartsWith("schxslt:", StringComparison.Ordinal))
        return null;

      int doppelpunkt = qname.IndexOf(':');
      // "ubl:zahl" gives prefix "ubl" and name "zahl"; a name without a colon gets an empty
      // prefix, and an unknown prefix maps to an empty URI.
      string präfix = doppelpunkt > 0 ? qname[..doppelpunkt] : "";
      string name = doppelpunkt > 0 ? qname[(doppelpunkt + 1)..] : qname;
      string uri = _ns.LookupNamespace(präfix) ?? "";

      List<string> parameter = [.. funktion.Elements(Xsl + "param").Select(p => p.Attribute("name")!.Value)];

      // Example: name "zahl" in namespace "urn:x" with two params gives "{urn:x}zahl/2".
      string schluessel = $"{{{uri}}}{name}/{parameter.Count}";
      lock (FunktionsSperre)
      {
        // Only the first instance in the process registers a given key. Later instances reuse that
        // callback, which looks up the body through _aktiv at call time, so each rule set runs its
        // own definition.
        if (Registriert.Add(schluessel))
        {
          FunctionTable.Inst.Add(uri, name, parameter.Count, XPath2ResultType.Any,
            (_, provider, args) =>
            {
              // Calling the function outside Pruefe, where _aktiv is null, throws.
              SchematronXslt regeln = _aktiv ?? throw new InvalidOperationException("Keine aktive Regeldatei");
              var (namen, anweisungen) = regeln._funktionen[schluessel];
              // Arguments are bound by position over a copy of the globals, so parameters never
              // overwrite the shared global values.
              Dictionary<XmlQualifiedName, object?> umfeld = new(regeln._globaleWerte);
              for (int i = 0; i < namen.Count; i++)
                umfeld[new XmlQualifiedName(namen[i])] = Puffer(args[i]);
              // A body that yields nothing returns Undefined.Value instead of null.
              return Fuehre(anweisungen, provider, umfeld) ?? Wmhelp.XPath2.Undefined.Value;
            }, true);
        }
      }

      // Deferred so that body expressions can call functions that appear later in the file,
      // because every function is registered before any body is compiled.
      return () => _funktionen[schluessel] = (parameter, Anweisungen(funktion));
    }

    /// <summary>
    /// Übersetzt den Rumpf einer xsl:function. Im Subset verwendet: xsl:variable (mit select, mit
    /// Inhalt oder als Text), xsl:sequence, xsl:choose/when/otherwise.
    /// </summary>
    private List<Anweisung> Anweisungen(XElement eltern)
    {
      // Elements other than variable, sequence and choose are ignored, and so is any text between
      // them.
      List<Anweisung> a = [];
      foreach (XElement e in eltern.Elements())
      {
        if (e.Name == Xsl + "variable")
          a.Add(e.Attribute("select") is XAttribute s
            ? new Variable(e.Attribute("name")!.Value, Kompiliere(s.Value), null, null)
            : e.HasElements ? new Variable(e.Attribute("name")!.Value, null, null, Anweisungen(e))
              : new Variable(e.Attribute("name")!.Value, null, e.Value, null));
        else if (e.Name == Xsl + "sequence")
          a.Add(new Sequenz(Kompiliere(e.Attribute("select")!.Value)));
        else if (e.Name == Xsl + "choose")
          a.Add(new Fallunterscheidung([.. e.Elements().Select(w => (
            w.Name == Xsl + "when" ? Kompiliere("boolean(" + w.Attribute("test")!.Value + ")") : null,
            Anweisungen(w)))]));
      }
      return a;
    }

    /// <summary>
    /// Returns the value of the last xsl:sequence executed, not their concatenation: a body with
    /// two sequences yields only the second. Variables are written straight into vars, while a
    /// variable with nested content runs on a copy.
    /// </summary>
    private static object? Fuehre(List<Anweisung> anweisungen, IContextProvider provider,
      Dictionary<XmlQualifiedName, object?> vars)
    {
      object? wert = null;
      foreach (Anweisung a in anweisungen)
      {
        if (a is Variable v)
          vars[new XmlQualifiedName(v.Name)] = v.Ausdruck is { } a2
            ? Puffer(a2.Evaluate(provider, vars))
            : v.Inhalt != null ? Fuehre(v.Inhalt, provider, new(vars)) ?? Undefined.Value : v.Text;
        else if (a is Sequenz s)
          wert = Puffer(s.Ausdruck.Evaluate(provider, vars));
        else if (a is Fallunterscheidung f)
          foreach ((XPath2Expression? test, List<Anweisung> fallAnweisungen) in f.Faelle)
          {
            // Only the first case whose test gives true runs; a case without a test is always
            // taken.
            if (test != null && test.Evaluate(provider, vars) is not (true))
              continue;
            // A case that produces nothing keeps the value from earlier statements.
            wert = Fuehre(fallAnweisungen, provider, vars) ?? wert;
            break;
          }
      }
      // Null when no sequence ran.
      return wert;
    }

    /// <summary>Puffert Knotenmengen, damit sie mehrfach durchlaufen werden können.</summary>
    private static object? Puffer(object? wert)
      => wert is XPath2NodeIterator it ? new BufferedNodeIterator(it.Clone()) : wert;

    /// <summary>
    /// Auswahlausdruck zum Muster einer Vorlage: die Alternativen auf oberster Ebene werden getrennt,
    /// relative erhalten das Präfix //.
    /// </summary>
    internal static string Auswahl(string muster)
    {
      // Example: "a | b[c|d]" gives "//a | //b[c|d]", and "/x|y" gives "/x | //y".
      List<string> alternativen = [];
      int tiefe = 0, anfang = 0;
      char? zitat = null;
      for (int p = 0; p < muster.Length; p++)
      {
        char c = muster[p];
        // Inside quotes, brackets and bars do not count until the matching quote closes the
        // literal.
        if (zitat != null) { if (c == zitat) zitat = null; continue; }
        if (c is '"' or '\'') { zitat = c; continue; }
        if (c is '(' or '[') { tiefe++; continue; }
        if (c is ')' or ']') { tiefe--; continue; }
        // Only bars outside brackets and quotes split alternatives.
        if (c == '|' && tiefe == 0) { alternativen.Add(muster[anfang..p]); anfang = p + 1; }
      }
      alternativen.Add(muster[anfang..]);
      // Absolute alternatives are kept; all others are searched at any depth.
      return string.Join(" | ", alternativen.Select(p => p.Trim()).Select(p => p.StartsWith('/') ? p : "//" + p));
    }

    private static string Ort(System.Xml.XPath.XPathNavigator knoten)
    {
      // Steps use the qualified name with its prefix as written in the document; the root and text
      // or other nodes add no step.
      List<string> schritte = [];
      System.Xml.XPath.XPathNavigator pfad = knoten.Clone();
      do
      {
        if (pfad.NodeType == System.Xml.XPath.XPathNodeType.Element)
          schritte.Add(pfad.Name);
        else if (pfad.NodeType == System.Xml.XPath.XPathNodeType.Attribute)
          schritte.Add("@" + pfad.Name);
      } while (pfad.MoveToParent());
      // Example: attribute id on a Line element inside Invoice gives "/Invoice/Line/@id".
      schritte.Reverse();
      return "/" + string.Join("/", schritte);
    }
  }
}
