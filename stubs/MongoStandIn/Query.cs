// Stand-in for a MongoDB server used by this project's development runs and tests: it keeps
// collections in memory and speaks the wire protocol MongoDB.Driver uses. It is not a database.

using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStandIn;

/// <summary>
/// Filters, sorts and projects documents the way the server does for the subset of query
/// language the driver renders for this project. Anything outside it throws NotSupportedException.
/// </summary>
internal static class Query
{
    private static readonly IComparer<BsonValue> ValueComparer = Comparer<BsonValue>.Create(Compare);

    public static IEnumerable<BsonDocument> Filter(IEnumerable<BsonDocument> documents, BsonDocument filter) =>
        filter.ElementCount == 0 ? documents : documents.Where(d => Matches(d, filter)).ToList();

    public static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(element => Matches(document, element));

    private static bool Matches(BsonDocument document, BsonElement element)
    {
        switch (element.Name)
        {
            case "$and":
                return element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument));
            case "$or":
                return element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument));
            case "$nor":
                return !element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument));
            case "$comment":
                return true;
        }
        if (element.Name.StartsWith('$'))
            throw new NotSupportedException($"query operator {element.Name} is not supported");

        var value = Lookup(document, element.Name);
        if (element.Value is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
            return operators.All(op => MatchesOperator(value, op, operators));
        return MatchesValue(value, element.Value);
    }

    private static bool MatchesOperator(BsonValue? value, BsonElement op, BsonDocument operators) => op.Name switch
    {
        "$eq" => EqualsOrContains(value, op.Value),
        "$ne" => !EqualsOrContains(value, op.Value),
        "$in" => op.Value.AsBsonArray.Any(v => MatchesValue(value, v)),
        "$nin" => !op.Value.AsBsonArray.Any(v => MatchesValue(value, v)),
        "$exists" => (value != null) == op.Value.ToBoolean(),
        "$gt" => CompareMatches(value, op.Value, c => c > 0),
        "$gte" => CompareMatches(value, op.Value, c => c >= 0),
        "$lt" => CompareMatches(value, op.Value, c => c < 0),
        "$lte" => CompareMatches(value, op.Value, c => c <= 0),
        "$regex" => RegexMatches(value, ToRegex(op.Value, operators.GetValue("$options", BsonNull.Value))),
        "$options" when operators.Contains("$regex") => true,
        _ => throw new NotSupportedException($"query operator {op.Name} is not supported"),
    };

    // A plain value in a filter: a regular expression matches strings, anything else is equality.
    private static bool MatchesValue(BsonValue? value, BsonValue expected) =>
        expected is BsonRegularExpression regex
            ? RegexMatches(value, ToRegex(regex, BsonNull.Value))
            : EqualsOrContains(value, expected);

    // Equality also matches an array field holding an equal element, and null matches a missing field.
    private static bool EqualsOrContains(BsonValue? value, BsonValue expected)
    {
        if (value == null)
            return expected.IsBsonNull;
        return Equal(value, expected) || value is BsonArray array && array.Any(item => Equal(item, expected));
    }

    public static bool Equal(BsonValue a, BsonValue b) =>
        a.Equals(b) || a.IsNumeric && b.IsNumeric && a.CompareTo(b) == 0;

    /// <summary>
    /// A missing field fails every range test here, whereas the server lets $gte or $lte against
    /// null match a missing field.
    /// </summary>
    private static bool CompareMatches(BsonValue? value, BsonValue bound, Func<int, bool> test) => value switch
    {
        null => false,
        BsonArray array => array.Any(item => CompareMatches(item, bound, test)),
        _ => (value.BsonType == bound.BsonType || value.IsNumeric && bound.IsNumeric) && test(Compare(value, bound)),
    };

    private static bool RegexMatches(BsonValue? value, Regex regex) => value switch
    {
        BsonString s => regex.IsMatch(s.Value),
        BsonArray array => array.Any(item => item is BsonString s && regex.IsMatch(s.Value)),
        _ => false,
    };

    private static Regex ToRegex(BsonValue pattern, BsonValue options)
    {
        var regex = pattern as BsonRegularExpression ?? new BsonRegularExpression(pattern.AsString, "");
        string flags = options.IsString ? options.AsString : regex.Options;
        if (flags.Any(f => "imsx".IndexOf(f) < 0))
            throw new NotSupportedException($"regular expression options '{flags}' are not supported");
        return new BsonRegularExpression(regex.Pattern, flags).ToRegex();
    }

    // Strings compare by code point as the server does; other values use BSON ordering.
    private static int Compare(BsonValue? a, BsonValue? b)
    {
        if (a is BsonString sa && b is BsonString sb)
            return string.CompareOrdinal(sa.Value, sb.Value);
        return (a ?? BsonNull.Value).CompareTo(b ?? BsonNull.Value);
    }

    // Dotted paths walk embedded documents; walking into an array is not supported.
    private static BsonValue? Lookup(BsonDocument document, string path)
    {
        BsonValue current = document;
        foreach (var part in path.Split('.'))
        {
            if (current is BsonArray)
                throw new NotSupportedException($"path {path} goes through an array");
            if (current is not BsonDocument embedded || !embedded.TryGetValue(part, out current!))
                return null;
        }
        return current;
    }

    public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
    {
        IOrderedEnumerable<BsonDocument>? ordered = null;
        foreach (var key in sort)
        {
            if (!key.Value.IsNumeric)
                throw new NotSupportedException($"sort {key.Name}: {key.Value} is not supported");
            bool descending = key.Value.ToDouble() < 0;
            // A sort key that reaches an array throws here, whereas the server orders by the
            // array's smallest element when ascending and its largest when descending.
            BsonValue Selector(BsonDocument d) => Lookup(d, key.Name) switch
            {
                null => BsonNull.Value,
                BsonArray => throw new NotSupportedException($"sort on array field {key.Name} is not supported"),
                var value => value,
            };
            ordered = (ordered, descending) switch
            {
                (null, false) => documents.OrderBy(Selector, ValueComparer),
                (null, true) => documents.OrderByDescending(Selector, ValueComparer),
                (_, false) => ordered.ThenBy(Selector, ValueComparer),
                (_, true) => ordered.ThenByDescending(Selector, ValueComparer),
            };
        }
        return ordered?.ToList() ?? documents;
    }

    // Inclusion ({a: 1}, _id kept unless {_id: 0}) or exclusion ({a: 0}) of top-level fields.
    public static BsonDocument Project(BsonDocument document, BsonDocument projection)
    {
        if (projection.ElementCount == 0)
            return document;
        foreach (var element in projection)
        {
            bool flag = element.Value.IsNumeric || element.Value.IsBoolean;
            // Dotted paths, $ operators such as $slice, and values other than numbers or booleans
            // throw here, whereas the server projects embedded fields and accepts those forms.
            if (!flag || element.Name.Contains('.') || element.Name.StartsWith('$'))
                throw new NotSupportedException($"projection {element.Name}: {element.Value} is not supported");
        }
        var fields = projection.Where(e => e.Name != "_id").ToList();
        bool keepId = projection.GetValue("_id", true).ToBoolean();
        bool inclusion = fields.Count > 0 ? fields[0].Value.ToBoolean() : keepId;
        if (fields.Any(e => e.Value.ToBoolean() != inclusion))
            throw new NotSupportedException("projection mixes inclusion and exclusion");

        var names = fields.Select(e => e.Name).ToHashSet();
        var result = new BsonDocument();
        foreach (var element in document)
        {
            bool keep = element.Name == "_id" ? keepId : names.Contains(element.Name) == inclusion;
            if (keep)
                result.Add(element);
        }
        return result;
    }
}
