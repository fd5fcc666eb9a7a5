namespace Gewerbe.Core.Regexplan;

public static partial class RegexPlan
{
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\p{L}\d])(?i:rechnungs?\s*[-.]?\s*(?:nummer|nr|no)\b\.?|rechnung\s*#|rechn\.?\s*-?\s*nr\b\.?|r[eg]\.?\s*-?\s*nr\b\.?|beleg\s*-?\s*(?:nummer|nr\b\.?)|belegnr\b\.?|bon\s*-?\s*(?:nummer|nr\b\.?)|quittungs?\s*-?\s*(?:nummer|nr\b\.?)|gutschrifts?\s*-?\s*(?:nummer|nr\b\.?)|dokument(?:en)?\s*-?\s*(?:nummer|nr\b\.?)|invoice\s*(?:no\b\.?|number|nr\b\.?|#|id\b))\s*(?:[:#]\s*)?(?<wert>\d{1,6}(?: \d{3,6}(?![\d.,/\-]))+(?![\p{L}\d])|(?:[A-Z]{1,4} (?=\d))?[\p{L}\d][\p{L}\d\-/._]*)", System.Text.RegularExpressions.RegexOptions.None, 1000, "en-US")]
    public static partial System.Text.RegularExpressions.Regex InvoiceReferenceAfterKeyword();
}
