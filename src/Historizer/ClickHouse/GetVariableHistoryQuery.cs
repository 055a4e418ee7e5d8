/*
 * Reads the full stored history of one variable from the ClickHouse `history` table, with no time
 * filter, and returns one value per origin time in ascending order. As in the ranged query, each
 * origin time takes the columns of its most recently inserted row, and origin times whose latest
 * row is marked deleted are skipped. The result can grow with the whole retention period of the
 * table.
 */
using ClickHouse.Client.Utility;
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class GetVariableHistoryQuery : IGetVariableHistoryQuery
{
    /// <summary>
    /// The column order differs from the ranged query: here max(inserted) comes before quality, and
    /// the reader indices below depend on this order.
    /// </summary>
    private const string SelectVariableHistorySql = @"SELECT original, argMax(processed, inserted), max(inserted), argMax(quality, inserted), argMax(nval, inserted)
    FROM @Table
    WHERE var = @VarNameHash
    GROUP BY original
    HAVING argMax(is_deleted, inserted) == 0
    ORDER BY original;";

    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

    public GetVariableHistoryQuery(IClickHouseConnectionProvider clickHouseConnectionProvider)
    {
        _clickHouseConnectionProvider = clickHouseConnectionProvider;
    }

    public async Task<VariableHistory> Get(ObjectVariableName variableName)
    {
        // The hash of object name and variable name is the only key used to match rows.
        var varNameHash = SipHash.Hash(variableName.ObjectName, variableName.VarName).ToString();
        var commandText = SelectVariableHistorySql.Replace("@Table", "history", StringComparison.InvariantCulture)
            .Replace("@VarNameHash", varNameHash, StringComparison.InvariantCulture);

        var history = new VariableHistory(variableName, new List<VariableValue>());

        await using var connection = _clickHouseConnectionProvider.OpenConnection();
        using var reader = await connection.ExecuteReaderAsync(commandText);
        while (await reader.ReadAsync())
        {
            var original = reader.GetDateTime(0);
            var processed = reader.GetDateTime(1);
            // Index 2 is inserted and index 3 is quality, matching this SELECT rather than the
            // ranged query's.
            var inserted = reader.GetDateTime(2);
            var quality = reader.GetInt64(3);
            var value = reader.GetDouble(4);

            // No text value is read, so an empty string is passed in its place.
            history.Values.Add(new VariableValue(value, "", quality, original, processed, inserted));
        }

        return history;
    }
}
