/*
 * At startup, creates the ClickHouse storage for historized values if it is missing: a
 * deduplicating `history` table, a short-lived `streamer` table, and a materialized view that
 * copies every new insert into `history` over to `streamer`. Settings fix the retention of each
 * table and whether the DDL runs on a cluster with replicated engines. The three statements run in
 * order on one connection, because the view both reads from `history` and writes into `streamer`.
 */
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Options;
using Orleans.Runtime;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class HistorizerStartupTask : IStartupTask
{
    private readonly int _historyDeepInMonths;
    private readonly int _streamerDeepInHours;
    private readonly bool _isReplicated;
    private readonly string _cluster;
    private readonly IClickHouseConnectionProvider _connectionProvider;

    /// <summary>
    /// With `(inserted, is_deleted)` as engine arguments, background merges keep only the row with
    /// the greatest `inserted` for each `(var, original)` key. Queries still use argMax because
    /// merges happen later and may not have run yet.
    /// </summary>
    private string HistoryTableEngine => _isReplicated ? "ReplicatedReplacingMergeTree" : "ReplacingMergeTree";

    public HistorizerStartupTask(IOptions<HistorianSection> options, IClickHouseConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
        _historyDeepInMonths = options.Value.HistoryDeepInMonths;
        _streamerDeepInHours = options.Value.StreamerDeepInHours;
        _isReplicated = options.Value.IsReplicated;
        // A replicated setup needs a cluster name for the `on cluster` clause, so an empty one
        // fails at construction instead of producing broken DDL.
        if (options.Value.IsReplicated && string.IsNullOrEmpty(options.Value.ClusterName))
        {
            throw new ArgumentException("ClusterName name should be specified  in AppSettings if Historian.IsReplicated = true");
        }

        // Empty when not replicated, so the statements run only on the connected server.
        _cluster = _isReplicated ? "on cluster " + options.Value.ClusterName : "";
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        await using var connection = _connectionProvider.OpenConnection();
        // Creating the history table before the view is required, because the view selects from
        // it.
        EnsureCreatedHistoryTable(connection);
        EnsureCreatedStreamerTable(connection);
        // Created last, since it names both tables; only inserts made after it exists are copied
        // into `streamer`.
        EnsureCreatedStreamerView(connection);
    }

    private void EnsureCreatedHistoryTable(ClickHouseConnection connection)
    {
        // `IF NOT EXISTS` lets this run on every startup, but an existing table keeps its old
        // engine and TTL even if settings change. With HistoryDeepInMonths = 12, rows are removed
        // about 12 months after their origin time, and partitions are monthly by origin time.
        var sql = $@"CREATE TABLE IF NOT EXISTS history {_cluster}
(
    -- fullname sip64 hash (nasos1.pressure)
    var UInt64 CODEC(Delta,LZ4HC),
    -- origin time of the value
    original DateTime64(3, 'UTC') CODEC(Delta,LZ4HC),
    -- last processed time of the value
    processed DateTime64(3, 'UTC') CODEC(Delta,LZ4HC),
    -- insertion time (with client-side addition of millisecond)
    inserted DateTime64(9, 'UTC') CODEC(Delta,LZ4HC),
    -- value quality
    quality Int64 CODEC(Delta,LZ4HC),
    -- value for types int, float и bool if exists
    nval Float64 CODEC(Delta,LZ4HC),
    -- text value if exists
    sval String CODEC(LZ4HC),
    is_deleted UInt8
)
ENGINE = {HistoryTableEngine}(inserted, is_deleted)
PARTITION BY toYYYYMM(original)
ORDER BY (var, original)
TTL toDateTime(original) + INTERVAL {_historyDeepInMonths} MONTH";


        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The streamer table has no deduplication, so every insert copied through the view is kept as
    /// its own row until its TTL expires.
    /// </summary>
    private string StreamerTableEngine => _isReplicated ? "ReplicatedMergeTree" : "MergeTree";

    private void EnsureCreatedStreamerTable(ClickHouseConnection connection)
    {
        // With StreamerDeepInHours = 24, rows expire 24 hours after their origin time.
        var sql = $@"CREATE TABLE IF NOT EXISTS streamer  {_cluster}
(
    var UInt64,
    original DateTime64(3, 'UTC'),
    processed DateTime64(3, 'UTC'),
    inserted DateTime64(9, 'UTC'),
    quality Int64,
    nval Float64,
    sval String
)
ENGINE = {StreamerTableEngine}
ORDER BY (original)
TTL toDateTime(original) + INTERVAL {_streamerDeepInHours} HOUR";

        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private void EnsureCreatedStreamerView(ClickHouseConnection connection)
    {
        // The view has no filter, so every insert into `history`, including rows with `is_deleted`
        // set, also lands in `streamer`, where the deleted flag is not kept.
        var sql = $@"CREATE MATERIALIZED VIEW IF NOT EXISTS streamer_mv {_cluster}
TO streamer
AS SELECT var, original, processed, inserted, quality, nval, sval FROM history";

        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
