using System.Globalization;
using ClickHouse.Client.Utility;
using Telvalor.Techno.Contracts.Historizer.Models;
using System.Text;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Shared;

namespace Telvalor.Techno.Historizer.ClickHouse;

/// <summary>
/// Records are never removed in place; a copy with is_deleted = 1 and a fresh inserted time marks
/// the original as deleted.
/// </summary>
public class DeleteVariableHistoryQuery : IDeleteVariableHistoryQuery
{
    /// <summary>
    /// Millisecond precision; the original timestamp must match the stored value at this precision
    /// to find the record.
    /// </summary>
    private const string _dateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

    public DeleteVariableHistoryQuery(IClickHouseConnectionProvider clickHouseConnectionProvider)
        => _clickHouseConnectionProvider = clickHouseConnectionProvider;

    /// <summary>
    /// Deletes a record from the history database by inserting a record with the same original and property values and setting the isDeleted flag to true.
    /// </summary>
    public async Task Delete(ObjectVariableName variableName, DateTime originalTimestamp)
    {
        // The variable is stored as the SipHash of object and variable name, the same hash used by
        // the state manager.
        ulong var = SipHash.Hash(variableName.ObjectName, variableName.VarName);
        
        await using var connection = _clickHouseConnectionProvider.OpenConnection();

        var utcNow = DateTime.UtcNow;
        var sql = $@"
            INSERT INTO history
            SELECT * REPLACE('{utcNow.ToString(_dateTimeFormat, CultureInfo.InvariantCulture)}' as inserted, 1 as is_deleted)
            FROM history
            WHERE var = {var}
            AND original = '{originalTimestamp.ToString(_dateTimeFormat, CultureInfo.InvariantCulture)}'";

        await connection.ExecuteStatementAsync(sql);
    }

    /// <summary>
    /// Deletes multiple records from the history database by inserting records with the same original and property values and setting the isDeleted flag to true.
    /// </summary>
    /// <param name="recordsToDelete"> A collection of tuples representing the records to delete. Each tuple contains an object name, a variable name and a timestamp.</param>
    public async Task Delete(IReadOnlyCollection<(string objectName, string varName, DateTime originalTimestamp)> recordsToDelete)
    {
        // Rejected because an empty list would leave a bare WHERE and produce invalid SQL.
        if (recordsToDelete.Count == 0)
            throw new ArgumentException("Collection is empty", nameof(recordsToDelete));
        
        var utcNow = DateTime.UtcNow;
        var sql = new StringBuilder($@"
        INSERT INTO history
        SELECT * REPLACE('{utcNow.ToString(_dateTimeFormat, CultureInfo.InvariantCulture)}' as inserted, 1 as is_deleted)
        FROM history");

        sql.Append(" WHERE");
        
        // Each record becomes one parenthesised var/original pair, joined with OR, so all are
        // copied by one INSERT … SELECT.
        var wherePair = recordsToDelete.Select(x =>
        {
            ulong var = SipHash.Hash(x.objectName, x.varName);
            return $" (var = {var} AND original = '{x.originalTimestamp.ToString(_dateTimeFormat, CultureInfo.InvariantCulture)}')";
        });
        
        sql.AppendJoin(" OR", wherePair);
        
        await using var connection = _clickHouseConnectionProvider.OpenConnection();
        await connection.ExecuteStatementAsync(sql.ToString());
    }
}
