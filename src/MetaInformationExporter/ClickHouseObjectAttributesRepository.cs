/*
 * Stores object attribute records in a ClickHouse table by creating the table, bulk-inserting rows
 * and truncating it, with each operation opening its own connection from the injected provider.
 * The constructor options decide whether statements use ReplicatedMergeTree with an ON CLUSTER
 * clause or plain MergeTree. Run EnsureTableCreatedAsync before AddRangeAsync so the bulk copy
 * finds its destination table.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Options;
using Telvalor.Techno.Historizer;
using Telvalor.Techno.Historizer.ClickHouse;
using System.Data;

namespace Telvalor.Techno.MetaInformationExporter;

public class ClickHouseObjectAttributesRepository : IObjectAttributesRepository
{
    private const string TableName = "object_attribute_value";

    private const string IdColumn = "id";
    private const string ObjectNameColumn = "object_name";
    private const string AttributeNameColumn = "attr_name";
    private const string AttributeDisplayNameColumn = "attr_displayname";
    private const string AttributeValueColumn = "attr_val";

    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

    private readonly string _tableEngine;
    private readonly string _cluster;

    public ClickHouseObjectAttributesRepository(IClickHouseConnectionProvider clickHouseConnectionProvider, IOptions<HistorianSection> options)
    {
        _clickHouseConnectionProvider = clickHouseConnectionProvider;

        _tableEngine = options.Value.IsReplicated ? "ReplicatedMergeTree" : "MergeTree";
        // When replication is off this is empty and the queries only get an extra space; with
        // cluster c they get "on cluster c".
        _cluster = options.Value.IsReplicated ? $"on cluster {options.Value.ClusterName}" : "";
    }

    public async Task EnsureTableCreatedAsync()
    {
        // IF NOT EXISTS makes repeat calls harmless, and under MergeTree the primary key sets sort
        // order without rejecting duplicate ids.
        string query = $$"""
            CREATE TABLE IF NOT EXISTS {{TableName}} {{_cluster}}
            (
               {{IdColumn}} UInt64,
               {{ObjectNameColumn}} String,
               {{AttributeNameColumn}} String,
               {{AttributeDisplayNameColumn}} String,
               {{AttributeValueColumn}} String
            )
            ENGINE = {{_tableEngine}}
            PRIMARY KEY ({{IdColumn}})
            """;

        await using var connection = _clickHouseConnectionProvider.OpenConnection();

        await connection.ExecuteStatementAsync(query);
    }

    public async Task AddRangeAsync(IEnumerable<ObjectAttributeDto> attributes)
    {
        // The order here must match the object arrays below, because the bulk copy maps values to
        // columns by position.
        string[] columnNames =
        {
            IdColumn,
            ObjectNameColumn,
            AttributeNameColumn,
            AttributeDisplayNameColumn,
            AttributeValueColumn
        };

        // Deferred projection that is enumerated only inside WriteToServerAsync, after the
        // connection is open.
        var values = attributes.Select(x =>
            new object[]
            {
                    x.SipHash,
                    x.ObjectName,
                    x.Name,
                    x.DisplayName,
                    x.Value
            }
        );

        await using var connection = _clickHouseConnectionProvider.OpenConnection();

        using var bulkCopy = new ClickHouseBulkCopy(connection)
        {
            DestinationTableName = TableName,
            ColumnNames = columnNames
        };

        // InitAsync must finish before WriteToServerAsync is called.
        await bulkCopy.InitAsync();
        await bulkCopy.WriteToServerAsync(values);
    }

    public async Task DeleteAll()
    {
        // IF EXISTS lets this run before the table exists, and it removes the rows but keeps the
        // table.
        string query = $"TRUNCATE TABLE IF EXISTS {TableName} {_cluster}";

        await using var connection = _clickHouseConnectionProvider.OpenConnection();

        await connection.ExecuteStatementAsync(query);
    }
}
