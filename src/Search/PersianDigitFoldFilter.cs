using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace Dorvitix.Core.Search;

// In-place token substitutions folding Persian and Arabic-Indic digits to ASCII digits and
// Arabic letter variants to their Persian forms.
public sealed class PersianDigitFoldFilter : TokenFilter
{
    private readonly ICharTermAttribute _term;

    public PersianDigitFoldFilter(TokenStream input) : base(input)
    {
        _term = AddAttribute<ICharTermAttribute>();
    }

    public override bool IncrementToken()
    {
        if (!m_input.IncrementToken())
        {
            return false;
        }

        // The buffer is changed in place and the length stays the same, because each mapping
        // replaces one char with one char.
        var chars = _term.Buffer;
        var length = _term.Length;
        for (var i = 0; i < length; i++)
        {
            var c = chars[i];
            chars[i] = c switch
            {
                >= '۰' and <= '۹' => (char)('0' + (c - '۰')),   // Persian digits
                >= '٠' and <= '٩' => (char)('0' + (c - '٠')),   // Arabic-Indic digits
                'ي' or 'ى' => 'ی',                              // Arabic yeh variants
                'ك' => 'ک',                                     // Arabic kaf
                'ة' or 'ۀ' => 'ه',                              // teh marbuta, yeh-of-heh
                _ => c,
            };
        }

        return true;
    }
}
