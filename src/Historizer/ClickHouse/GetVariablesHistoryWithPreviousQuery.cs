/*
 * Reads each requested variable's stored values within a time range, plus its latest value before
 * that range, from a ClickHouse "history" table. Get opens one connection. For each name it hashes
 * the object and variable names with SipHash, fills the SQL template and streams the rows into a
 * VariableHistory. Results follow the input order, with one entry per name even when no rows
 * match.
 */
using System.Globalization;
using ClickHouse.Client.Utility;
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class GetVariablesHistoryWithPreviousQuery : IGetVariablesHistoryWithPreviousQuery
{
    /// <summary>
    /// Both date bounds are written with this second-precision format, so any sub-second part of
    /// the inputs is dropped.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// The first branch keeps the newest-inserted row for each (original, var) in [DateFrom,
    /// DateTo), as long as that newest version is not marked deleted. The second branch does the
    /// same before DateFrom and takes one row, the latest original, as the previous value.
    /// </summary>
    private const string SelectSql =
        "SELECT\n    a.var, \n    a.original,\n    a.processed,\n    a.quality,\n    a.nval,\n    a.sval,\n    a.inserted\nFROM \"@Table\" a\nINNER JOIN (\n       SELECT\n        var, original,\n        MAX(inserted) as last_inserted\n    FROM \"@Table\"\n    GROUP BY original, var\n    HAVING\n         var = '@VarHash'\n         AND original >= '@DateFrom'\n         AND original < '@DateTo'\n         AND argMax(is_deleted, inserted) == 0) b ON a.var = b.var AND a.original = b.original AND a.inserted = b.last_inserted\nORDER BY original ASC\nUNION ALL \nSELECT TOP 1\n    a.var, \n    a.original,\n    a.processed,\n    a.quality,\n    a.nval,\n    a.sval,\n    a.inserted\nFROM \"@Table\" a\nINNER JOIN (\n       SELECT\n        var, original,\n        MAX(inserted) as last_inserted\n    FROM \"@Table\"\n    GROUP BY original, var\n    HAVING\n         var = '@VarHash'\n         AND original < '@DateFrom'\n         AND argMax(is_deleted, inserted) == 0) b ON a.var = b.var AND a.original = b.original AND a.inserted = b.last_inserted\nORDER BY original DESC;\n";

    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

    public GetVariablesHistoryWithPreviousQuery(IClickHouseConnectionProvider clickHouseConnectionProvider)
    {
        _clickHouseConnectionProvider = clickHouseConnectionProvider;
    }

    public async Task<IReadOnlyCollection<VariableHistory>> Get(
        IReadOnlyCollection<ObjectVariableName> variableNames,
        DateTime dateFromUtc,
        DateTime dateToUtc)
    {
        // One history is added per input name, so the input count is the exact final size.
        var result = new List<VariableHistory>(variableNames.Count);
        using var connection = _clickHouseConnectionProvider.OpenConnection();
        {
            foreach (var variable in variableNames)
            {
                var request =
                    CreateRequest(SipHash.Hash(variable.ObjectName, variable.VarName), dateFromUtc, dateToUtc);

                using var reader = await connection.ExecuteReaderAsync(request);

                var variableHistory = new VariableHistory(variable,
                    new List<VariableValue>());

                while (await reader.ReadAsync())
                {
                    // Column 0 (var) is skipped; indices 1 to 6 follow the order of the SELECT
                    // list.
                    var original = reader.GetDateTime(1);
                    var processed = reader.GetDateTime(2);
                    var quality = reader.GetInt64(3);
                    var nval = reader.GetDouble(4);
                    var sval = reader.GetString(5);
                    var inserted = reader.GetDateTime(6);

                    variableHistory.Values.Add(new VariableValue(
                        nval,
                        sval,
                        quality,
                        original,
                        processed,
                        inserted
                    ));
                }

                // This is added even when no rows came back, leaving an empty value list.
                result.Add(variableHistory);
            }

            return result;
        }
    }

    private static string CreateRequest(
        ulong varHash,
        DateTime dateFromUtc,
        DateTime dateToUtc)
    {
        // Each placeholder is replaced as plain text and sits inside quotes in the template, so
        // the hash and dates become string literals.
        return SelectSql
            .Replace("@Table", "history", StringComparison.InvariantCulture)
            .Replace("@VarHash", varHash.ToString(), StringComparison.InvariantCulture)
            .Replace("@DateFrom", dateFromUtc.ToString(DateTimeFormat, CultureInfo.InvariantCulture), StringComparison.InvariantCulture)
            .Replace("@DateTo", dateToUtc.ToString(DateTimeFormat, CultureInfo.InvariantCulture), StringComparison.InvariantCulture);
    }
}
