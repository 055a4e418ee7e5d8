/*
 * Reads the stored values of one variable whose origin time falls in a half-open UTC range from
 * the ClickHouse `history` table, one value per origin time. The variable is found by the SipHash
 * of its object and variable names, and the table name, hash and both date bounds are spliced into
 * the SQL text by string replacement before the query runs. For each origin time, `argMax(...,
 * inserted)` takes every column from the most recently inserted row, so later writes override
 * earlier ones. Groups whose latest row has `is_deleted` set are left out, and rows come back
 * sorted by origin time.
 */
using System.Globalization;
using ClickHouse.Client.Utility;
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class GetVariableHistoryByDateTimeQuery : IGetVariableHistoryByDateTimeQuery
{
    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

    public GetVariableHistoryByDateTimeQuery(IClickHouseConnectionProvider clickHouseConnectionProvider)
    {
        _clickHouseConnectionProvider = clickHouseConnectionProvider;
    }

    /// <summary>
    /// Has no fractional seconds, so both bounds are cut to whole seconds; with dateTo at
    /// 10:00:00.900 the bound becomes 10:00:00, and a value at 10:00:00.500 falls outside the
    /// range.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    private const string SelectVariableHistorySql = @"SELECT original, argMax(processed, inserted), argMax(quality, inserted), max(inserted), argMax(nval, inserted)
    FROM @Table
    WHERE var = @VarNameHash
    AND original >= '@DateFrom'
    AND original < '@DateTo'
    GROUP BY original
    HAVING argMax(is_deleted, inserted) == 0
    ORDER BY original;";

    public async Task<VariableHistory> Get(ObjectVariableName variableName, DateTime dateFromUtc, DateTime dateToUtc)
    {
        // Must produce the same hash that writers store in the `var` column, or no rows match.
        var varNameHash = SipHash.Hash(variableName.ObjectName, variableName.VarName).ToString();
        var commandText = SelectVariableHistorySql.Replace("@Table", "history", StringComparison.InvariantCulture)
            .Replace("@VarNameHash", varNameHash, StringComparison.InvariantCulture)
            .Replace("@DateFrom", dateFromUtc.ToString(DateTimeFormat, CultureInfo.InvariantCulture), StringComparison.InvariantCulture)
            .Replace("@DateTo", dateToUtc.ToString(DateTimeFormat, CultureInfo.InvariantCulture), StringComparison.InvariantCulture);

        var history = new VariableHistory(variableName, new List<VariableValue>());

        await using var connection = _clickHouseConnectionProvider.OpenConnection();
        using var reader = await connection.ExecuteReaderAsync(commandText);
        while (await reader.ReadAsync())
        {
            // The reader indices follow the SELECT column order here, where quality is column 2
            // and inserted is column 3.
            var original = reader.GetDateTime(0);
            var processed = reader.GetDateTime(1);
            var quality = reader.GetInt64(2);
            var inserted = reader.GetDateTime(3);
            var value = reader.GetDouble(4);

            // Only the numeric `nval` column is read, so the text value is always passed as an
            // empty string.
            history.Values.Add(new VariableValue(value, "", quality, original, processed, inserted));
        }

        return history;
    }
}
