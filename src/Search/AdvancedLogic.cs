/*
 * Turns advanced-search input into cleaned groups of typed rows, checks them, and derives a
 * boolean tree and a list of positive terms. The input is either explicit groups or the four older
 * flat fields. RequestGroups picks the source: explicit groups win when present, and otherwise
 * LegacyToGroups builds one And group. CleanGroups is the shared filter behind Tree and
 * PositiveTerms, so rows without typed words in either text never reach those outputs. Rows of
 * type None act as exclusions and are kept apart from the positive terms and rows.
 */
using System.Collections.Generic;
using System.Linq;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Search;

/// <summary>
/// منطق ساده‌شده‌ی سطر/گروه جستجوی پیشرفته.
/// </summary>
public static class AdvancedLogic
{
    public const int MaxGroups = 5;
    public const int MaxRowsPerGroup = 6;
    public const int MaxRows = 15;
    public enum Problem { Empty, OnlyExcluded }

    /// <summary>
    /// Content means WordForms.TypedWords yields at least one token, so text that yields no tokens
    /// counts as empty.
    /// </summary>
    private static bool HasWords(string text) => WordForms.TypedWords(text).Length > 0;

    /// <summary>«خالی» یعنی نه متن فارسی، نه متن انگلیسی.</summary>
    public static bool FilledRow(AdvancedRow row) => HasWords(row.Text) || HasWords(row.Translated);

    /// <summary>
    /// Builds new group objects rather than editing the input. Rows without words are dropped
    /// first, then any group left with no rows. Example: groups [filled, empty] and [empty] give
    /// one group holding the filled row, so positions afterwards no longer match the caller's list.
    /// </summary>
    public static List<AdvancedGroup> CleanGroups(IEnumerable<AdvancedGroup> groups) => groups
        .Select(group => new AdvancedGroup
        {
            Operator = group.Operator,
            Rows = group.Rows.Where(FilledRow).ToList()
        })
        .Where(group => group.Rows.Count > 0)
        .ToList();

    public static List<AdvancedGroup> LegacyToGroups(
        AdvancedSearchFields advanced, AdvancedTranslatedFields? translated)
    {
        // Maps the four flat fields to rows in the fixed order Exact, All, Any, None. A missing
        // text becomes an empty string and a blank translation becomes null, then rows with no
        // words in either are dropped.
        var rows = (new[]
            {
                (Type: AdvancedRowType.Exact, Text: advanced.ExactPhrase, Translated: translated?.ExactPhrase),
                (Type: AdvancedRowType.All, Text: advanced.AllWords, Translated: translated?.AllWords),
                (Type: AdvancedRowType.Any, Text: advanced.AnyWords, Translated: translated?.AnyWords),
                (Type: AdvancedRowType.None, Text: advanced.ExcludedWords, Translated: translated?.ExcludedWords)
            })
            .Select(item => new AdvancedRow
            {
                Type = item.Type,
                Text = item.Text ?? "",
                Translated = string.IsNullOrWhiteSpace(item.Translated) ? null : item.Translated
            })
            .Where(FilledRow)
            .ToList();
        // With no filled row the result is an empty list, not a group with no rows.
        return rows.Count > 0 ? [new AdvancedGroup { Operator = BooleanOperator.And, Rows = rows }] : [];
    }

    public static (List<AdvancedGroup> Groups, BooleanOperator Operator) RequestGroups(
        AdvancedSearchFields? advanced, AdvancedTranslatedFields? translated)
    {
        if (advanced == null)
        {
            return (new List<AdvancedGroup>(), BooleanOperator.And);
        }
        // Once any group is sent, the flat fields and translated are ignored. A missing
        // GroupOperator falls back to the enum's default value.
        if (advanced.Groups is { Count: > 0 } groups)
        {
            return (CleanGroups(groups), advanced.GroupOperator.GetValueOrDefault());
        }
        // The legacy path has no top-level operator of its own, so And is returned.
        return (LegacyToGroups(advanced, translated), BooleanOperator.And);
    }

    public static (Problem Problem, int? GroupIndex)? ValidateGroups(
        IReadOnlyList<AdvancedGroup> groups, BooleanOperator op)
    {
        // Unlike CleanGroups, this keeps empty groups in place, so the index reported below
        // matches the caller's group positions.
        var cleaned = groups.Select(group => group.Rows.Where(FilledRow).ToList()).ToList();
        // Empty is returned when no group has a filled non-None row, which covers both all-blank
        // input and input made only of exclusions.
        if (!cleaned.Any(HasPositiveRows))
        {
            return (Problem.Empty, null);
        }
        if (op == BooleanOperator.Or)
        {
            // Under Or, the first non-empty group holding only exclusions fails; under And such a
            // group is accepted. Example: Or with groups [Exact x] and [None y] gives
            // (OnlyExcluded, 1).
            int index = cleaned.FindIndex(rows => rows.Count > 0 && !HasPositiveRows(rows));
            if (index >= 0)
            {
                return (Problem.OnlyExcluded, index);
            }
        }
        // Null means the groups passed both checks.
        return null;
    }

    /// <summary>
    /// Each cleaned group is split, keeping row order, into Positive (any type but None) and
    /// Negative (None). No validation happens here, so Positive can be empty for an exclusion-only
    /// group.
    /// </summary>
    public static BooleanTree Tree(IEnumerable<AdvancedGroup> groups, BooleanOperator op) => new(
        Operator: op,
        Groups: CleanGroups(groups).Select(group => new BooleanGroup(
            group.Operator,
            group.Rows.Where(row => row.Type != AdvancedRowType.None).ToList(),
            group.Rows.Where(row => row.Type == AdvancedRowType.None).ToList()
        )).ToList()
    );

    public static (List<string> Phrases, List<string> Words) PositiveTerms(IEnumerable<AdvancedGroup> groups)
    {
        var phrases = new List<string>();
        var words = new List<string>();
        foreach (var group in CleanGroups(groups))
        {
            foreach (var row in group.Rows)
            {
                if (row.Type == AdvancedRowType.None)
                {
                    continue;
                }
                // Both the typed text and its translation feed the terms; a null translation
                // becomes empty and is skipped by the token check.
                foreach (var source in new[] { row.Text, row.Translated ?? "" })
                {
                    var tokens = WordForms.TypedWords(source);
                    if (tokens.Length == 0)
                    {
                        continue;
                    }
                    // Only a multi-token Exact row becomes a phrase joined by single spaces; a
                    // one-token Exact row and the other types add their tokens as words. Example:
                    // Exact row "a b" with translation "c" gives phrases ["a b"] and words ["c"].
                    if (row.Type == AdvancedRowType.Exact && tokens.Length > 1)
                    {
                        AddOnce(phrases, string.Join(' ', tokens));
                    }
                    else
                    {
                        foreach (var token in tokens)
                        {
                            AddOnce(words, token);
                        }
                    }
                }
            }
        }
        return (phrases, words);
    }

    /// <summary>
    /// Keeps first-seen order and drops duplicates using an ordinal, case-sensitive comparison; the
    /// lookup is linear in list length.
    /// </summary>
    private static void AddOnce(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.Ordinal))
        {
            list.Add(value);
        }
    }

    public sealed record BooleanGroup(
        BooleanOperator Operator,
        IReadOnlyList<AdvancedRow> Positive,
        IReadOnlyList<AdvancedRow> Negative);

    public sealed record BooleanTree(BooleanOperator Operator, IReadOnlyList<BooleanGroup> Groups);

    /// <summary>
    /// True when any row is not an exclusion; an empty list gives false.
    /// </summary>
    internal static bool HasPositiveRows(List<AdvancedRow> rows) => rows.Any(row => row.Type != AdvancedRowType.None);
}
