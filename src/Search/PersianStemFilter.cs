/*
 * Passes each token from the wrapped stream through PersianStemmer and shortens the term in place,
 * unless an earlier filter has marked it as a keyword.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace Dorvitix.Core.Search;

// Lucene TokenFilter wrapping PersianStemmer, skipped for keyword-attributed tokens.
public sealed class PersianStemFilter : TokenFilter
{
    private readonly ICharTermAttribute _term;
    private readonly IKeywordAttribute _keyword;
    private readonly PersianStemmer _stemmer = new();

    public PersianStemFilter(TokenStream input) : base(input)
    {
        _term = AddAttribute<ICharTermAttribute>();
        _keyword = AddAttribute<IKeywordAttribute>();
    }

    public override bool IncrementToken()
    {
        if (!m_input.IncrementToken())
        {
            return false;
        }

        if (!_keyword.IsKeyword)
        {
            // Only the length changes: Stem never rewrites characters; it returns how many leading
            // ones to keep.
            _term.Length = _stemmer.Stem(_term.Buffer, _term.Length);
        }

        return true;
    }
}
