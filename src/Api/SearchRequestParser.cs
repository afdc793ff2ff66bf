/*
 * Turns a JSON search request into a SearchRequest and a list of SearchIssue entries, each tagged
 * with a dotted field path; the request is returned only when that list is empty. Parse reads
 * every field through one Reader, which holds the shared issue list. When a value is wrong, Reader
 * records an issue and substitutes a fallback instead of throwing, so all field errors in one
 * request are collected together. Only when field reading produced no issues does Parse run Refine
 * for cross-field rules, then drop empty clauses and convert the two dates. JsTrim trims the flat
 * advanced text fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Dorvitix.Core.Search;

namespace Dorvitix.Core.Api;

/// <summary>
/// Parses and validates a JSON search request.
/// </summary>
public static class SearchRequestParser
{
    /// <summary>
    /// These are the messages placed in each SearchIssue. Reader uses InvalidRequest for every
    /// type, length and count error; the others come from Refine, from the advanced-group total and
    /// from the date step.
    /// </summary>
    public const string InvalidRequest = "درخواست جستجو معتبر نیست.";
    public const string EmptyQuery = "عبارت جستجو نمی‌تواند خالی باشد.";
    public const string EmptyAdvanced = "دست‌کم یکی از شرط‌های مثبت جستجوی پیشرفته را وارد کنید.";
    public const string OnlyExcluded = "گروهی که فقط «بدون» دارد را با «و» به بقیه وصل کنید.";
    public const string ClausesOutsideKeyword = "شرط‌های «و/یا» در حالت جستجوی واژه‌ای قابل استفاده‌اند.";
    public const string ScopeOutsideKeyword = "محدودهٔ پاراگراف و جمله برای جستجوی واژه‌ای است.";
    public const string TooManyConditions = "شرط‌ها بیش از اندازه است.";
    public const string InvalidDate = "تاریخ شمسی معتبر نیست؛ از قالب ۱۴۰۳/۰۱/۰۱ استفاده کنید.";

    /// <summary>
    /// Malformed JSON is not an exception: it is the same <see cref="InvalidRequest"/> as every other
    /// malformed request.
    /// </summary>
    public static (SearchRequest? Request, List<SearchIssue> Issues) Parse(string? json)
    {
        JsonElement root;
        try
        {
            // Blank or null input is parsed as the JSON literal null, so it fails the object check
            // below instead of throwing. The root is cloned because the document is disposed when
            // this block ends.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "null" : json!);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // An empty path marks an issue with the request as a whole rather than with one field.
            return (null, new List<SearchIssue> { new("", InvalidRequest) });
        }

        var issues = new List<SearchIssue>();
        // Valid JSON that is an array, string, number or null is still not a request.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return (null, new List<SearchIssue> { new("", InvalidRequest) });
        }

        // Each reader call below appends to issues. A bad field yields its fallback, so the object
        // can still be built and the remaining fields still checked. For example, leaderIds needs
        // 1 to 5 items of 1 to 80 characters, and page must fall between 1 and 500.
        var r = new Reader(issues);
        var request = new SearchRequest
        {
            Query = PersianNormalizer.Normalize(r.String(root, "query", 500) ?? ""),
            LeaderIds = r.StringList(root, "leaderIds", 5, 1, 80, null, true, 1) ?? new(),
            Mode = r.Enum(root, "mode", SearchMode.Keyword,
                ("keyword", SearchMode.Keyword), ("advanced", SearchMode.Advanced), ("semantic", SearchMode.Semantic)),
            Scope = r.Enum(root, "scope", SearchScope.Document,
                ("document", SearchScope.Document), ("paragraph", SearchScope.Paragraph), ("sentence", SearchScope.Sentence)),
            Clauses = Clauses(r, root),
            Advanced = Advanced(r, root),
            AdvancedTranslated = AdvancedTranslated(r, root),
            SemanticThreshold = r.Int(root, "semanticThreshold", 90, 25, 90),
            ExcludedSemanticTerms = (r.StringList(root, "excludedSemanticTerms", 50, 0, 100) ?? new())
                .Select(PersianNormalizer.Normalize).ToList(),
            Page = r.Int(root, "page", 1, 1, 500),
            PageSize = r.Int(root, "pageSize", 20, 1, 100),
            Sort = r.Enum(root, "sort", SearchSort.Relevance,
                ("relevance", SearchSort.Relevance), ("date_desc", SearchSort.DateDesc),
                ("date_asc", SearchSort.DateAsc), ("title", SearchSort.Title)),
            DateFrom = r.String(root, "dateFrom", 10),
            DateTo = r.String(root, "dateTo", 10),
            ExcludedBooks = r.StringList(root, "excludedBooks", 20, 0, 80) ?? new(),
            BooksOnly = r.StringList(root, "booksOnly", 5, 1, 80) ?? new(),
            Audience = r.String(root, "audience", 40),
            Occasion = r.String(root, "occasion", 40),
            SearchLocale = r.String(root, "searchLocale", 12),
            SearchDisplayQuery = r.String(root, "searchDisplayQuery", 500)
        };

        // Cross-field checks run only when every field read cleanly, so Refine never sees
        // fallbacks standing in for bad input.
        if (issues.Count > 0)
        {
            return (null, issues);
        }

        issues.AddRange(Refine(request));
        if (issues.Count > 0)
        {
            return (null, issues);
        }

        // Clauses whose normalized term is empty pass through Refine, which ignores them the same
        // way, and are only removed here.
        request.Clauses = request.Clauses.Where(c => c.Term.Length > 0).ToList();

        var dateFrom = NormalizeDate(request.DateFrom, out var fromOk);
        var dateTo = NormalizeDate(request.DateTo, out var toOk);
        // Both dates are converted before this check. When both fail, only dateFrom is named:
        // fromOk is false, so the path chosen is "dateFrom".
        if (!fromOk || !toOk)
        {
            return (null, new List<SearchIssue> { new(fromOk ? "dateTo" : "dateFrom", InvalidDate) });
        }

        // The converted ISO form replaces the raw input.
        request.DateFrom = dateFrom;
        request.DateTo = dateTo;
        return (request, issues);
    }

    /// <summary>
    /// Checks that the parts of a parsed request fit together.
    /// </summary>
    public static List<SearchIssue> Refine(SearchRequest request)
    {
        // Each rule below is checked independently, so one request can collect several issues.
        var issues = new List<SearchIssue>();
        var hasClause = request.Clauses.Any(clause => clause.Term.Length > 0);
        // AdvancedLogic builds the groups and their operator from both advanced field sets.
        // ValidateGroups runs in every mode, but its result counts only in advanced mode.
        var (groups, groupOperator) = AdvancedLogic.RequestGroups(request.Advanced, request.AdvancedTranslated);

        // Advanced mode takes its conditions from the groups, so it needs no query. In other
        // modes, one clause with a non-empty term is enough even when query is empty.
        if (request.Mode != SearchMode.Advanced && request.Query.Length == 0 && !hasClause)
        {
            issues.Add(new SearchIssue("query", EmptyQuery));
        }

        var groupProblem = AdvancedLogic.ValidateGroups(groups, groupOperator);
        if (request.Mode == SearchMode.Advanced && groupProblem is { } p)
        {
            // Any problem other than Empty is reported with the OnlyExcluded message.
            issues.Add(new SearchIssue("advanced",
                p.Problem == AdvancedLogic.Problem.Empty ? EmptyAdvanced : OnlyExcluded));
        }

        // Clauses with terms are accepted only in keyword mode.
        if (request.Mode != SearchMode.Keyword && hasClause)
        {
            issues.Add(new SearchIssue("clauses", ClausesOutsideKeyword));
        }

        // Only semantic mode is held to document scope; advanced mode may still use paragraph or
        // sentence.
        if (request.Mode == SearchMode.Semantic && request.Scope != SearchScope.Document)
        {
            issues.Add(new SearchIssue("scope", ScopeOutsideKeyword));
        }

        return issues;
    }

    /// <summary>
    /// An ISO date with a month from 1 to 12 and a day from 1 to 31 is kept as it is; anything else
    /// is read as a Jalali date, and one that cannot be read is reported rather than dropped.
    /// </summary>
    public static string? NormalizeDate(string? value, out bool ok)
    {
        // ok starts true, so a null or empty value counts as valid and returns null.
        ok = true;
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The shape check requires exactly ten characters, dashes at positions 4 and 7, and ASCII
        // digits everywhere else. For example, 2024-03-15 gives month 3 and day 15 and is returned
        // unchanged.
        if (value.Length == 10 && value[4] == '-' && value[7] == '-' &&
            value.Where((ch, i) => i != 4 && i != 7).All(char.IsAsciiDigit))
        {
            var month = int.Parse(value.AsSpan(5, 2), CultureInfo.InvariantCulture);
            var day = int.Parse(value.AsSpan(8, 2), CultureInfo.InvariantCulture);
            if (month >= 1 && month <= 12 && day >= 1 && day <= 31)
            {
                return value;
            }
        }

        // A value that fails the shape or range test, such as 2024-13-01, falls through to the
        // Jalali conversion. A null result from that conversion sets ok to false.
        var jalali = JalaliCalendarHelper.JalaliToIso(value);
        ok = jalali != null;
        return jalali;
    }

    /// <summary>
    /// Reads up to 30 clause objects; a non-object entry is reported and skipped. Each term is
    /// required and normalized. Operator strings here are uppercase AND and OR, unlike the
    /// lowercase ones in advanced groups.
    /// </summary>
    private static List<SearchClause> Clauses(Reader r, JsonElement root)
    {
        var clauses = new List<SearchClause>();
        foreach (var (element, path) in r.Array(root, "clauses", 30))
        {
            if (!r.IsObject(element, path))
            {
                continue;
            }

            clauses.Add(new SearchClause
            {
                Id = r.String(element, "id", 80, path),
                Term = PersianNormalizer.Normalize(r.String(element, "term", 200, path, required: true) ?? ""),
                Operator = r.Enum(element, "operator", SearchOperator.And, path,
                    ("AND", SearchOperator.And), ("OR", SearchOperator.Or))
            });
        }

        return clauses;
    }

    /// <summary>
    /// A missing advanced key returns default fields. A non-object value also returns defaults,
    /// after IsObject records an issue.
    /// </summary>
    private static AdvancedSearchFields Advanced(Reader r, JsonElement root)
    {
        var fields = new AdvancedSearchFields();
        if (!root.TryGetProperty("advanced", out var element) || !r.IsObject(element, "advanced"))
        {
            return fields;
        }

        // Groups and groupOperator are assigned only when their keys are present; otherwise the
        // fields keep the defaults of AdvancedSearchFields.
        if (element.TryGetProperty("groups", out _))
        {
            var groups = new List<AdvancedGroup>();
            foreach (var (groupElement, path) in r.Array(element, "groups", AdvancedLogic.MaxGroups, "advanced"))
            {
                if (!r.IsObject(groupElement, path))
                {
                    continue;
                }

                var group = new AdvancedGroup
                {
                    Operator = r.Enum(groupElement, "operator", BooleanOperator.And, path,
                        ("and", BooleanOperator.And), ("or", BooleanOperator.Or))
                };
                // Each group needs a rows array holding 1 to MaxRowsPerGroup entries, and every
                // row must name its type.
                foreach (var (rowElement, rowPath) in r.Array(groupElement, "rows", AdvancedLogic.MaxRowsPerGroup, path, required: true, min: 1))
                {
                    if (!r.IsObject(rowElement, rowPath))
                    {
                        continue;
                    }

                    group.Rows.Add(new AdvancedRow
                    {
                        Type = r.Enum(rowElement, "type", AdvancedRowType.Exact, rowPath, true,
                            ("exact", AdvancedRowType.Exact), ("all", AdvancedRowType.All),
                            ("any", AdvancedRowType.Any), ("none", AdvancedRowType.None)),
                        Text = r.String(rowElement, "text", 500, rowPath) ?? "",
                        Translated = r.String(rowElement, "translated", 500, rowPath)
                    });
                }

                groups.Add(group);
            }

            // The per-group limits do not bound the total, so groups that are each within
            // MaxRowsPerGroup can together exceed MaxRows. That is reported once, at
            // advanced.groups. Only rows that were objects are counted.
            if (groups.Sum(group => group.Rows.Count) > AdvancedLogic.MaxRows)
            {
                r.Issue("advanced.groups", TooManyConditions);
            }

            fields.Groups = groups;
        }

        if (element.TryGetProperty("groupOperator", out _))
        {
            fields.GroupOperator = r.Enum(element, "groupOperator", BooleanOperator.And, "advanced",
                ("and", BooleanOperator.And), ("or", BooleanOperator.Or));
        }

        // The flat fields are trimmed with JavaScript rules but not normalized, unlike the
        // translated fields.
        fields.ExactPhrase = JsTrim(r.String(element, "exactPhrase", 500, "advanced") ?? "");
        fields.AllWords = JsTrim(r.String(element, "allWords", 500, "advanced") ?? "");
        fields.AnyWords = JsTrim(r.String(element, "anyWords", 500, "advanced") ?? "");
        fields.ExcludedWords = JsTrim(r.String(element, "excludedWords", 500, "advanced") ?? "");
        // Flexibility is set only when an object is present; a missing flag reads as false.
        if (element.TryGetProperty("flexibility", out var flex) && r.IsObject(flex, "advanced.flexibility"))
        {
            var path = "advanced.flexibility";
            fields.Flexibility = new SearchFlexibility
            {
                PrefixSuffix = r.Bool(flex, "prefixSuffix", path),
                YehKaf = r.Bool(flex, "yehKaf", path),
                HamzaAlef = r.Bool(flex, "hamzaAlef", path),
                HehTaa = r.Bool(flex, "hehTaa", path)
            };
        }

        return fields;
    }

    private static AdvancedTranslatedFields? AdvancedTranslated(Reader r, JsonElement root)
    {
        // Returns null when the key is absent. It also returns null when the value is not an
        // object, in which case an issue is recorded as well.
        if (!root.TryGetProperty("advancedTranslated", out var element) ||
            !r.IsObject(element, "advancedTranslated"))
        {
            return null;
        }

        // A missing field becomes an empty string; a wrong type or an over-long value records an
        // issue.
        string Field(string name) => r.String(element, name, 500, "advancedTranslated") ?? "";
        return new AdvancedTranslatedFields
        {
            ExactPhrase = PersianNormalizer.Normalize(Field("exactPhrase")),
            AllWords = PersianNormalizer.Normalize(Field("allWords")),
            AnyWords = PersianNormalizer.Normalize(Field("anyWords")),
            ExcludedWords = PersianNormalizer.Normalize(Field("excludedWords"))
        };
    }

    /// <summary>
    /// JavaScript's String.prototype.trim, not .NET's, whose set of white-space characters differs.
    /// </summary>
    public static string JsTrim(string value)
    {
        // The set holds the ASCII white-space characters, the Unicode space separators, the line
        // and paragraph separators and U+FEFF.
        static bool Space(char ch) => ch switch
        {
            '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' or
                '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF' => true,
            >= '\u2000' and <= '\u200A' => true,
            _ => false
        };

        // Works from both ends inward. For example, "  ab" followed by U+00A0 gives start 2 and
        // end 4, returning "ab". An all-space string gives start equal to end and returns an empty
        // string.
        var start = 0;
        var end = value.Length;
        while (start < end && Space(value[start]))
        {
            start++;
        }

        while (end > start && Space(value[end - 1]))
        {
            end--;
        }

        return value[start..end];
    }

    /// <summary>
    /// Wraps the shared issue list. Every read method joins a dotted path, such as clauses.0.term,
    /// and returns a fallback instead of throwing.
    /// </summary>
    private sealed class Reader(List<SearchIssue> issues)
    {
        public void Issue(string path, string message) => issues.Add(new SearchIssue(path, message));

        /// <summary>
        /// A null or empty parent yields just the name, so root-level fields have plain paths.
        /// </summary>
        private static string Join(string? parent, string name) =>
            string.IsNullOrEmpty(parent) ? name : $"{parent}.{name}";

        public bool IsObject(JsonElement element, string path)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                return true;
            }

            Issue(path, InvalidRequest);
            return false;
        }

        /// <summary>
        /// A missing key returns null and records an issue only when required. A non-string value,
        /// JSON null included, records an issue and returns null. An over-long value records an
        /// issue but is still returned, because Parse discards the request anyway.
        /// </summary>
        public string? String(JsonElement parent, string name, int max, string? path = null, bool required = false)
        {
            var whole = Join(path, name);
            if (!parent.TryGetProperty(name, out var element))
            {
                if (required)
                {
                    Issue(whole, InvalidRequest);
                }

                return null;
            }

            if (element.ValueKind != JsonValueKind.String)
            {
                Issue(whole, InvalidRequest);
                return null;
            }

            var value = element.GetString() ?? "";
            if (value.Length > max)
            {
                Issue(whole, InvalidRequest);
            }

            return value;
        }

        public List<string>? StringList(JsonElement parent, string name, int maxItems, int minLength,
            int maxLength, string? path = null, bool required = false, int min = 0)
        {
            var items = Array(parent, name, maxItems, path, required, min);
            // Array returns an empty list for a missing key and also for an empty or mistyped
            // value. The second lookup tells these apart, so only a missing key gives null, and
            // the callers' fallbacks then apply.
            if (items.Count == 0 && !parent.TryGetProperty(name, out _))
            {
                return null;
            }

            var list = new List<string>();
            foreach (var (element, itemPath) in items)
            {
                if (element.ValueKind != JsonValueKind.String)
                {
                    Issue(itemPath, InvalidRequest);
                    continue;
                }

                var value = element.GetString() ?? "";
                // With a minimum length of 1, as for leaderIds and booksOnly, an empty string is
                // reported.
                if (value.Length < minLength || value.Length > maxLength)
                {
                    Issue(itemPath, InvalidRequest);
                }

                list.Add(value);
            }

            return list;
        }

        public List<(JsonElement Element, string Path)> Array(JsonElement parent, string name, int maxItems,
            string? path = null, bool required = false, int min = 0)
        {
            var whole = Join(path, name);
            if (!parent.TryGetProperty(name, out var element))
            {
                if (required)
                {
                    Issue(whole, InvalidRequest);
                }

                return new List<(JsonElement, string)>();
            }

            if (element.ValueKind != JsonValueKind.Array)
            {
                Issue(whole, InvalidRequest);
                return new List<(JsonElement, string)>();
            }

            // A count outside the range is reported, but all items are still returned and read, so
            // item-level issues are collected as well.
            var length = element.GetArrayLength();
            if (length > maxItems || length < min)
            {
                Issue(whole, InvalidRequest);
            }

            // Each item's path ends in its index, for example advanced.groups.0.rows.2.
            return element.EnumerateArray().Select((item, i) => (item, $"{whole}.{i}")).ToList();
        }

        /// <summary>
        /// These two overloads forward with required set to false; the first also uses no parent
        /// path.
        /// </summary>
        public T Enum<T>(JsonElement parent, string name, T fallback, params (string Value, T Out)[] values) =>
            Enum(parent, name, fallback, null, false, values);

        public T Enum<T>(JsonElement parent, string name, T fallback, string? path, params (string Value, T Out)[] values) =>
            Enum(parent, name, fallback, path, false, values);

        public T Enum<T>(JsonElement parent, string name, T fallback, string? path, bool required,
            params (string Value, T Out)[] values)
        {
            var whole = Join(path, name);
            if (!parent.TryGetProperty(name, out var element))
            {
                if (required)
                {
                    Issue(whole, InvalidRequest);
                }

                return fallback;
            }

            // Matching is ordinal and case-sensitive, so "Keyword" fails. A non-string or unknown
            // value falls through to the issue below.
            if (element.ValueKind == JsonValueKind.String)
            {
                var value = element.GetString();
                foreach (var (candidate, result) in values)
                {
                    if (string.Equals(candidate, value, StringComparison.Ordinal))
                    {
                        return result;
                    }
                }
            }

            Issue(whole, InvalidRequest);
            return fallback;
        }

        /// <summary>
        /// The issue path is the bare name, because this method reads only root-level fields.
        /// </summary>
        public int Int(JsonElement parent, string name, int fallback, int min, int max)
        {
            if (!parent.TryGetProperty(name, out var element))
            {
                return fallback;
            }

            // The JSON number must be whole and within the range. For page, 2.0 passes and becomes
            // 2, while 2.5 and 501 are reported and the fallback is used.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out var number) ||
                number != Math.Floor(number) || number < min || number > max)
            {
                Issue(name, InvalidRequest);
                return fallback;
            }

            return (int)number;
        }

        /// <summary>
        /// A missing flag is false and is never required. Any non-boolean value is reported and
        /// also read as false.
        /// </summary>
        public bool Bool(JsonElement parent, string name, string path)
        {
            if (!parent.TryGetProperty(name, out var element))
            {
                return false;
            }

            if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return element.GetBoolean();
            }

            Issue(Join(path, name), InvalidRequest);
            return false;
        }
    }
}
