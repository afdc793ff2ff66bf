/*
 * Builds the Lucene analyzers used for indexing and searching, plus a helper that runs any
 * analyzer over a string. The two mapped analyzers share one chain: PersianMap rewrites Arabic
 * letter variants and the zero-width non-joiner, then the text is tokenized, lowercased and
 * normalized. The text variant adds stop-word removal and stemming, and the exact variant does
 * not. The literal analyzer skips the character map and normalization. PerField routes the body,
 * content and title fields to these analyzers.
 */
using System.Collections.Generic;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Ar;
using Lucene.Net.Analysis.CharFilters;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Fa;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using J2N.Text;
using Lucene.Net.Util;

namespace Dorvitix.Core.Search;

/// <summary>
/// زنجیره‏های تحلیل نمایه‏سازی/جستوجو.
/// </summary>
public static class DorvitixAnalyzers
{
    /// <summary>
    /// Passed to the tokenizers and filters so that they follow Lucene 4.8 behavior.
    /// </summary>
    public static readonly LuceneVersion Version = LuceneVersion.LUCENE_48;

    /// <summary>
    /// Static initializers run in textual order, so this map exists before the analyzers below are
    /// created.
    /// </summary>
    public static readonly NormalizeCharMap PersianMap = BuildPersianMap();

    public static Analyzer Text { get; } = new PersianTextAnalyzer();

    public static Analyzer Exact { get; } = new PersianExactAnalyzer();

    public static Analyzer Literal { get; } = new PersianLiteralAnalyzer();

    /// <summary>
    /// Fields not listed here fall back to Exact, so a new field is analyzed without stemming or
    /// stop words unless it is added to this map.
    /// </summary>
    public static Analyzer PerField { get; } = new PerFieldAnalyzerWrapper(
        Exact,
        new Dictionary<string, Analyzer>
        {
            ["body"] = Text,
            ["body_exact"] = Exact,
            ["body_literal"] = Literal,
            ["content"] = Text,
            ["content_exact"] = Exact,
            ["content_literal"] = Literal,
            ["title"] = Text,
            ["title_exact"] = Exact
        }
    );

    private static NormalizeCharMap BuildPersianMap()
    {
        var builder = new NormalizeCharMap.Builder();
        builder.Add("ي", "ی");   // یاء عربی ← یاء فارسی
        builder.Add("ى", "ی");   // یاء مقصوره ← یاء فارسی
        builder.Add("ك", "ک");   // کاف عربی ← کاف فارسی
        builder.Add("ۀ", "ه");   // هاء حمزه‌دار ← هاء
        builder.Add("ة", "ه");   // تاء مربوطه ← هاء
        // Turning the zero-width non-joiner into a space makes the tokenizer treat the two joined
        // parts as separate tokens.
        builder.Add("\u200c", " ");          // نیم‌فاصله (U+200C) ← فاصله
        return builder.Build();
    }

    private abstract class MappedPersianAnalyzer : Analyzer
    {
        /// <summary>
        /// Lucene calls this hook to wrap the reader before tokenization, so every field handled by
        /// the subclasses gets the character map.
        /// </summary>
        protected override TextReader InitReader(string? fieldName, TextReader reader)
        {
            return new MappingCharFilter(PersianMap, reader);
        }

        protected TokenStreamComponents Build(TextReader reader, bool stemAndStop)
        {
            // Wrapping is skipped when the reader is already a MappingCharFilter, so the map
            // applied in InitReader is not applied a second time.
            TextReader input = reader is MappingCharFilter ? reader : new MappingCharFilter(PersianMap, reader);
            var tokenizer = new StandardTokenizer(Version, input);
            // Lowercasing comes first so the later filters see a single case. The digit fold runs
            // both before and after the Arabic and Persian normalizers.
            TokenStream stream = new LowerCaseFilter(Version, tokenizer);
            stream = new PersianDigitFoldFilter(stream);
            stream = new ArabicNormalizationFilter(stream);
            stream = new PersianNormalizationFilter(stream);
            stream = new PersianDigitFoldFilter(stream);
            if (stemAndStop)
            {
                // Stop words are removed before stemming, so they are matched against unstemmed
                // forms.
                stream = new StopFilter(Version, stream, PersianAnalyzer.DefaultStopSet);
                stream = new PersianStemFilter(stream);
            }
            // The tokenizer is given as the source so Lucene can reuse these components by handing
            // it a new reader.
            return new TokenStreamComponents(tokenizer, stream);
        }
    }

    private sealed class PersianTextAnalyzer : MappedPersianAnalyzer
    {
        protected override TokenStreamComponents CreateComponents(string? fieldName, TextReader reader)
        {
            return Build(reader, true);
        }
    }

    private sealed class PersianExactAnalyzer : MappedPersianAnalyzer
    {
        protected override TokenStreamComponents CreateComponents(string? fieldName, TextReader reader)
        {
            return Build(reader, false);
        }
    }

    /// <summary>
    /// This class does not override InitReader, so literal fields keep letter forms and joiners as
    /// typed; only lowercasing and the digit fold filter apply.
    /// </summary>
    private sealed class PersianLiteralAnalyzer : Analyzer
    {
        protected override TokenStreamComponents CreateComponents(string? fieldName, TextReader reader)
        {
            var tokenizer = new StandardTokenizer(Version, reader);
            TokenStream stream = new LowerCaseFilter(Version, tokenizer);
            stream = new PersianDigitFoldFilter(stream);
            return new TokenStreamComponents(tokenizer, stream);
        }
    }

    /// <summary>
    /// Returns the field's tokens in order; null text is treated as empty and yields an empty list.
    /// </summary>
    public static IList<string> Analyze(Analyzer analyzer, string field, string? text)
    {
        var tokens = new List<string>();
        using (TokenStream stream = analyzer.GetTokenStream(field, text ?? ""))
        {
            var attribute = stream.AddAttribute<Lucene.Net.Analysis.TokenAttributes.ICharTermAttribute>();
            // Lucene's token stream contract requires Reset before the first IncrementToken and
            // End after the last. The using block then disposes the stream so the analyzer can
            // reuse its components.
            stream.Reset();
            while (stream.IncrementToken())
            {
                // The term attribute is overwritten for each token, so its text is copied out on
                // every step.
                tokens.Add(attribute.ToString());
            }
            stream.End();
            return tokens;
        }
    }
}
