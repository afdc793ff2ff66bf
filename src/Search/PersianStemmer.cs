/*
 * Shortens a Persian word by cutting listed endings from its tail, working on a char buffer and a
 * length so a token filter can trim a term in place.
 */
namespace Dorvitix.Core.Search;

// Strips common Persian plural, comparative, superlative and ezafe suffixes.
public sealed class PersianStemmer
{
    private const char Alef = 'ا';
    private const char Heh = 'ه';
    private const char Teh = 'ت';
    private const char Reh = 'ر';
    private const char Noon = 'ن';
    private const char ArabicYeh = 'ي';
    private const char PersianYeh = 'ی';
    private const char Zwnj = '\u200C';

    private static readonly char[][] Suffixes =
    [
        [Alef, Teh],                       // plural
        [Alef, Noon],                      // plural
        [Teh, Reh, ArabicYeh, Noon],       // comparative
        [Teh, Reh, PersianYeh, Noon],      // comparative
        [Teh, Reh],                        // superlative
        [ArabicYeh, ArabicYeh],            // ezafe
        [PersianYeh, PersianYeh],          // ezafe
        [ArabicYeh],                       // ezafe
        [PersianYeh],                      // ezafe
        [Heh, Alef],
        [Zwnj],
    ];

    public int Stem(char[] s, int len)
    {
        // Each suffix is tried once, in table order, against the length left by earlier cuts, so
        // endings stack: کتابهای (7) loses ی to 6, then ها to 4, giving کتاب.
        foreach (var suffix in Suffixes)
        {
            if (EndsWithCheckLength(s, len, suffix))
            {
                len -= suffix.Length;
            }
        }

        return len;
    }

    private static bool EndsWithCheckLength(char[] s, int len, char[] suffix)
    {
        // At least two characters must remain after the cut, so no word is ever reduced below two
        // characters.
        if (len < suffix.Length + 2)
        {
            return false;
        }

        for (var i = 0; i < suffix.Length; i++)
        {
            if (s[len - suffix.Length + i] != suffix[i])
            {
                return false;
            }
        }

        return true;
    }
}
