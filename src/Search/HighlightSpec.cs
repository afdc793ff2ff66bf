using Lucene.Net.Util.Automaton;

namespace Dorvitix.Core.Search;

/// <summary>
/// One analyzed token a highlight phrase expects: an exact term, or a Lucene regexp the whole token
/// must match.
/// </summary>
public sealed class TokenTest
{
    private readonly string? _term;
    private readonly CharacterRunAutomaton? _pattern;

    private TokenTest(string? term, CharacterRunAutomaton? pattern) => (_term, _pattern) = (term, pattern);

    public bool IsPattern => _pattern is not null;

    public static TokenTest Term(string term) => new(term, null);

    /// <summary>A token wholly matching the regexp; a null automaton is compiled from it.</summary>
    public static TokenTest Pattern(string regexp, CharacterRunAutomaton? automaton) =>
        new(null, automaton ?? new CharacterRunAutomaton(new RegExp(regexp).ToAutomaton()));

    public bool Matches(string token) => _pattern?.Run(token) ?? token == _term;
}

/// <summary>
/// What a built query matches, in analyzed tokens, so snippets mark exactly the words the index
/// matched.
/// </summary>
public sealed class HighlightSpec
{
    public HashSet<string> Terms { get; } = new(StringComparer.Ordinal);
    public List<IReadOnlyList<TokenTest>> Phrases { get; } = [];

    public void AddTerms(IEnumerable<(string Term, int Position)> tokens)
    {
        foreach (var token in tokens)
            Terms.Add(token.Term);
    }

    public void AddPhrase(IEnumerable<(string Term, int Position)> tokens) =>
        AddPhrase(tokens.Select(token => TokenTest.Term(token.Term)).ToList());

    public void AddPhrase(List<TokenTest> tokens)
    {
        if (tokens.Count > 0)
            Phrases.Add(tokens);
    }
}
