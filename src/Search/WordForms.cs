/*
 * Folds Persian and Arabic spellings of a word into one index spelling and builds regex
 * alternations that cover the word's inflected forms. IndexForm is the base step, and ArticleForm,
 * FormsPattern, IndexParts and the NoArticle set all work on its output. FormsPattern strips verb
 * prefixes and then person and plural suffixes to collect candidate stems, and joins them into a
 * pattern with optional affix groups. ToAppTerm maps the folded ي and ك back to the Persian
 * letters, and TypedWords splits raw input into lowercase words.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dorvitix.Core.Search;

public static partial class WordForms
{
    private static readonly CultureInfo Fa = CultureInfo.GetCultureInfo("fa-IR");

    // Words that never take the article 'ال'.
    private static readonly HashSet<string> NoArticle = new(
        new[] { "تماس", "گوی", "حاد", "قاب", "یاس", "ماس", "هام", "مان", "بته", "حان", "بسه", "یاف", "ویت" }.Select(IndexForm),
        StringComparer.Ordinal);

    // The affixes a stem may carry in the pattern built by FormsPattern.
    private static readonly string[] WordPrefixes = ["نمي", "مي", "ب", "ن"];
    /// <summary>
    /// These affixes are written with Arabic ي to match IndexForm output. Longer endings come
    /// before shorter ones they begin with, such as هايي before ها, because regex alternation tries
    /// its alternatives from left to right.
    /// </summary>
    private static readonly string[] PluralEndings = ["هايي", "هاي", "ها", "يان", "ان", "ات", "ترين", "تر", "يي", "ي"];
    private static readonly string[] PersonEndings = ["شان", "تان", "مان", "ايم", "ايد", "اند", "يم", "يد", "ند", "ام", "اي", "اش", "ش", "ت", "م", "د", "ه", "ي"];

    // (suffix, minimum length left of the word): a word is cut at a suffix only when
    // at least that many characters precede it.
    private static readonly (string Suffix, int MinStemLength)[] PersonCuts =
        [("شان", 5), ("تان", 5), ("مان", 5), ("ند", 3), ("يد", 3), ("يم", 3), ("ش", 4), ("ت", 4), ("م", 4), ("د", 4), ("ه", 4), ("ي", 4)];
    /// <summary>
    /// FirstOrDefault takes the first suffix that fits, so ترين is listed before تر and هايي before
    /// ها.
    /// </summary>
    private static readonly (string Suffix, int MinStemLength)[] PluralCuts =
        [("هايي", 3), ("هاي", 3), ("ها", 3), ("يان", 3), ("ترين", 3), ("تر", 3), ("ان", 4), ("ات", 4), ("يي", 4), ("ي", 4)];

    /// <summary>
    /// The same whitespace characters that open the TypedSplit class, kept as text for building a
    /// character class.
    /// </summary>
    public const string JsSpace = @"\t\n\u000B\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF";

    // Splits typed text on whitespace and punctuation, keeping the parts that hold a letter or digit.
    public static string[] TypedWords(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return [];

        // Lowercasing happens before splitting. Empty pieces left by a leading or trailing
        // separator fail the letter-or-digit test and are dropped.
        return TypedSplit().Split(value.ToLower(Fa)).Where(word => LetterOrDigit().IsMatch(word)).ToArray();
    }

    public static string IndexForm(string word)
    {
        var result = new StringBuilder(word.Length);
        var text = word.ToLower(Fa);
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // Drops the harakat U+064B to U+0652, the hamza above and tatweel, so a vowelled
            // spelling and a bare spelling index the same.
            if (character is >= '\u064B' and <= '\u0652' or '\u0654' or '\u0640')
                continue;

            // Arabic-Indic and Persian digits become ASCII, e.g. '۵' (U+06F5) gives '0' + 5, which
            // is '5'. Persian ی and ک fold to Arabic ي and ك.
            result.Append(character switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (character - '\u0660')),
                >= '\u06F0' and <= '\u06F9' => (char)('0' + (character - '\u06F0')),
                'ي' or 'ى' => 'ي',
                'ك' => 'ك',
                'ی' or 'ے' => 'ي',
                'ک' => 'ك',
                'ة' or 'ۀ' or 'ہ' => 'ه',
                'إ' or 'أ' or 'آ' => 'ا',
                _ => character
            });
        }

        return result.ToString();
    }

    public static string? ArticleForm(string word)
    {
        var form = IndexForm(word);
        // The article is added to the word as given, not to its folded form: "کتاب" folds to
        // "كتاب", which passes every test, so the result is "الکتاب".
        return ArabicWord().IsMatch(form) && !form.StartsWith("ال", StringComparison.Ordinal) && !NoArticle.Contains(form)
            ? "ال" + word
            : null;
    }

    // Turns the Arabic ي and ك of an index term into the Persian letters the app uses.
    public static string ToAppTerm(string siteTerm) => siteTerm.Replace('ي', 'ی').Replace('ك', 'ک');

    // A regex alternation matching the forms the word may take:
    // WordPrefix? (Stem | ...) PluralEnding? PersonEnding?.
    public static string? FormsPattern(string typed)
    {
        // Puts a backslash before each character in the EscapeWildcard set so stems and affixes
        // match literally.
        string Escape(string value) => EscapeWildcard().Replace(value, m => "\\" + m.Value);
        string Group(IEnumerable<string> items) => "(" + string.Join("|", items.Select(Escape)) + ")";

        var form = IndexForm(typed);
        // Input with spaces or punctuation gets no pattern, so each call covers a single word.
        if (form.Length == 0 || NotLetterDigitMark().IsMatch(form))
            return null;

        var bases = new List<string> { form };
        void Add(string value)
        {
            if (!bases.Contains(value, StringComparer.Ordinal))
                bases.Add(value);
        }

        // Loops go over snapshots with ToArray because Add grows bases while they run. A prefix is
        // stripped only when at least three characters remain.
        foreach (var base0 in bases.ToArray())
        {
            foreach (var prefix in new[] { "نمي", "مي" })
            {
                if (base0.StartsWith(prefix, StringComparison.Ordinal) && base0.Length - prefix.Length >= 3)
                    Add(base0[prefix.Length..]);
            }
        }

        // Person cuts run before plural cuts, and each pass also sees the bases added before it.
        // For example, "كتابهايشان" loses شان to give "كتابهاي", which then loses هاي to give
        // "كتاب".
        foreach (var cuts in new[] { PersonCuts, PluralCuts })
        {
            foreach (var item in bases.ToArray())
            {
                var cut = cuts.FirstOrDefault(pair => item.EndsWith(pair.Suffix, StringComparison.Ordinal) && item.Length - pair.Suffix.Length >= pair.MinStemLength);
                if (cut.Suffix is not null)
                    Add(item[..^cut.Suffix.Length]);
            }
        }

        // Stems are ordered longest first so the alternation tries the fullest stem before its
        // shorter cuts.
        var stems = bases.OrderByDescending(item => item.Length).ToList();
        var variants = new List<string> { $"{Group(WordPrefixes)}?{Group(stems)}{Group(PluralEndings)}?{Group(PersonEndings)}?" };
        // A stem ending in ه with more than three letters also gets a form where ه becomes گ, e.g.
        // "بنده" gives "(بند)گ(ان|ي)", which matches "بندگان".
        var withHa = stems.Where(stem => stem.EndsWith('ه') && stem.Length > 3).Select(stem => stem[..^1]).ToList();
        if (withHa.Count > 0)
            variants.Add(Group(withHa) + "گ(ان|ي)" + Group(PersonEndings) + "?");

        // The variants are joined with no anchors around them.
        return string.Join("|", variants);
    }

    // Splits the word's index form into its runs of letters, digits and marks.
    public static string[] IndexParts(string typed) =>
        NotLetterDigitMarkRun().Split(IndexForm(typed)).Where(part => part.Length > 0).ToArray();

    [GeneratedRegex(@"[.?+*|{}\[\]()""\\#@&<>~]")]
    private static partial Regex EscapeWildcard();

    /// <summary>
    /// The lookahead makes every character both a letter and in the Arabic block, so digits or
    /// marks fail, and at least three characters are needed.
    /// </summary>
    [GeneratedRegex(@"^(?:(?=\p{L})\p{IsArabic}){3,}$")]
    private static partial Regex ArabicWord();

    [GeneratedRegex(@"[^\p{L}\p{N}\p{M}]")]
    private static partial Regex NotLetterDigitMark();

    [GeneratedRegex(@"[^\p{L}\p{N}\p{M}]+")]
    private static partial Regex NotLetterDigitMarkRun();

    /// <summary>
    /// Splits on the JsSpace characters plus Latin and Persian punctuation such as ، ؛ ؟ « »; the
    /// trailing hyphen is a literal.
    /// </summary>
    [GeneratedRegex(@"[\t\n\u000B\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF.,،;؛:!?؟""'«»()\[\]{}<>/\\|*+=~`^_-]+")]
    private static partial Regex TypedSplit();

    [GeneratedRegex(@"[\p{L}\p{N}]")]
    private static partial Regex LetterOrDigit();
}
