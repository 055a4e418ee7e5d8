/*
 * Integration tests for the historian running inside the shared silo. They check that values of
 * historized variables land in ClickHouse while every value still reaches readers, and that
 * history can be read by range, with a previous point, and with deleted points hidden. They also
 * cover stored text values, exported object metadata and a startup schema task that can run again.
 * Grains are driven through the cluster client, while historian services and raw SQL go through
 * the silo's own service provider. All tests share one database, so each uses its own object-name
 * prefix to keep its rows apart.
 */
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Orleans.Runtime;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Attribute;
using Telvalor.Techno.Contracts.CommandModels;
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Historizer;
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Historizer;
using Telvalor.Techno.Historizer.ClickHouse;
using Telvalor.Techno.MetaInformationExporter;
using Telvalor.Techno.Shared;
using static Telvalor.Techno.Tests.Make;

namespace Telvalor.Techno.Tests;

[Collection("silo")]
public class HistoryTests
{
    /// <summary>
    /// Fixed UTC base for points written by Write; a point (10, 2) gets original and processed time
    /// T0 + 10 s, and the range bounds below are built the same way.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
    private readonly SiloFixture _silo;

    public HistoryTests(SiloFixture silo) => _silo = silo;

    /// <summary>
    /// Resolves from the silo's container rather than the client, so the tests use the same
    /// historian services and connection provider as the grains.
    /// </summary>
    private T Service<T>() where T : notnull => _silo.SiloServices.GetRequiredService<T>();

    /// <summary>
    /// Opens a fresh connection per call and copies every row into an array of FieldCount values in
    /// the reader's own types, which is why callers cast hashes to ulong and text columns to
    /// string.
    /// </summary>
    private async Task<List<object[]>> Rows(string sql)
    {
        await using var connection = Service<IClickHouseConnectionProvider>().OpenConnection();
        using var reader = await connection.ExecuteReaderAsync(sql);
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Writes straight through the write query, bypassing grains, so timestamps are exact; each
    /// point becomes one message keyed by the SipHash of object and variable, with quality 192.
    /// </summary>
    private Task Write(string obj, string variable, params (int Second, double Value)[] points)
        => Service<IWriteHistoryQuery>().WriteVariables(points.Select(p => new VariableMessage
        {
            SipHash = SipHash.Hash(obj, variable), ObjectName = obj, VariableName = variable,
            OriginalUtc = T0.AddSeconds(p.Second), ProcessedUtc = T0.AddSeconds(p.Second), Quality = 192, Value = new Variant(p.Value)
        }).ToArray());

    [Fact]
    public async Task HistorizedValuesAreWrittenAndAllValuesReachTheRouter()
    {
        // Only x is historized; the reader's two io handlers read hz_pump.x and hz_pump.y, so y
        // checks forwarding without history.
        var pump = await Basic(_silo.Client, "hz_pump", new[] { Var("x", historize: true), Var("y") });
        var reader = await Basic(_silo.Client, "hz_reader", new[] { Var("x"), Var("y") },
            Def("io", "x", ("readfrom", "hz_pump.x")), Def("io", "y", ("readfrom", "hz_pump.y")));
        // Leaves time for the reader's routes to be set up before the first values are sent.
        await Task.Delay(300);

        await pump.SetVariableValue(new[] { Value("x", 1), Value("y", 2) });
        var query = Service<IGetVariableHistoryQuery>();
        // History is written asynchronously, so it is polled rather than read once.
        await Eventually.True(async () => (await query.Get(new("hz_pump", "x"))).Values.Count == 1, "x is written to history");
        await Eventually.True(async () => await reader.Number("x") == 1 && await reader.Number("y") == 2, "both values reach the router");
        // y is not historized, so it has no history even though the reader received y = 2.
        Assert.Empty((await query.Get(new("hz_pump", "y"))).Values);
        // A historized write also adds a row keyed by x's hash to the streamer table.
        Assert.Contains(await Rows("SELECT var FROM streamer"), r => (ulong)r[0] == SipHash.Hash("hz_pump", "x"));

        // A deactivation right after a flush still writes and forwards what is buffered.
        await pump.SetVariableValue(new[] { Value("x", 4) });
        await Eventually.True(async () => (await query.Get(new("hz_pump", "x"))).Values.Count == 2, "x=4 is flushed");
        await pump.SetVariableValue(new[] { Value("x", 5) });
        await Task.Delay(300);
        // A zero age makes every idle activation collectable, so the pump is deactivated with x =
        // 5 still buffered; a count of 3 (x = 1, 4, 5) shows the deactivation flushed it.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        await Eventually.True(async () => (await query.Get(new("hz_pump", "x"))).Values.Count == 3 && await reader.Number("x") == 5, "x=5 is flushed on deactivation");

        // After a failed write, the next one that succeeds lifts the buffer cap (1 here) again.
        _silo.ClickHouseDown = true;
        // With the relay down, the write of x = 6 fails; the fixture sets the buffer size to 1,
        // and the value must still be forwarded to the reader.
        await pump.SetVariableValue(new[] { Value("x", 6) });
        await Eventually.True(async () => await reader.Number("x") == 6, "x=6 is forwarded after the failed write");
        _silo.ClickHouseDown = false;
        await pump.SetVariableValue(new[] { Value("x", 7) });
        // The count moves from 3 to 4, so x = 6 never reaches history and x = 7 is the first point
        // written after the outage.
        await Eventually.True(async () => (await query.Get(new("hz_pump", "x"))).Values.Count == 4, "x=7 is written");
        await pump.SetVariableValue(new[] { Value("x", 8) });
        // Points are kept by their original time in milliseconds.
        await Task.Delay(50);
        await pump.SetVariableValue(new[] { Value("x", 9) });
        // Six points: 1, 4, 5, 7, 8 and 9.
        await Eventually.True(async () => (await query.Get(new("hz_pump", "x"))).Values.Count == 6, "x=8 and x=9 are written");

        // Redefines both variables without historize, which turns history off for x.
        await pump.UpdateAsync(new UpdateTechnoCommandModel { DisplayName = "hz_pump", Variables = new() { Var("x"), Var("y") } });
        // The update event and the values travel on different streams.
        await Task.Delay(1000);
        // x = 3 is still routed, but after another 1.5 s the history still holds the six earlier
        // points, so values of a variable that is no longer historized are not written.
        await pump.SetVariableValue(new[] { Value("x", 3) });
        await Eventually.True(async () => await reader.Number("x") == 3, "x still reaches the router");
        await Task.Delay(1500);
        Assert.Equal(6, (await query.Get(new("hz_pump", "x"))).Values.Count);
    }

    [Fact]
    public async Task HistoryIsReadByRangeWithPreviousAndHidesDeletedPoints()
    {
        // x has points at 0, 10, 20 and 30 s with values 1 to 4; y has one point at 15 s.
        await Write("ha_pump", "x", (0, 1), (10, 2), (20, 3), (30, 4));
        await Write("ha_pump", "y", (15, 7));
        var access = Service<IHistoryAccessService>();
        ObjectVariableName x = new("ha_pump", "x"), y = new("ha_pump", "y");

        // The range 5–30 s returns the points at 10 and 20 s but not the one at 30 s, so the end
        // bound is exclusive.
        var range = await access.GetVariableHistoryAsync(x, T0.AddSeconds(5), T0.AddSeconds(30));
        Assert.Equal(new[] { 2d, 3d }, range.Values.Select(v => v.NumericValue));
        // One result per requested variable.
        Assert.Equal(2, (await access.GetVariablesHistoryAsync(new[] { x, y }, T0, T0.AddSeconds(40))).Count);
        // A start after the end is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => access.GetVariableHistoryAsync(x, T0.AddSeconds(1), T0));

        Assert.Equal(4, (await Service<IGetVariableHistoryQuery>().Get(x)).Values.Count);
        // From 15 s the range holds only the point at 20 s (value 3); the point at 10 s (value 2)
        // is the last one before the start and comes after it.
        var withPrevious = Assert.Single(await Service<IGetVariablesHistoryWithPreviousQuery>().Get(new[] { x }, T0.AddSeconds(15), T0.AddSeconds(30)));
        Assert.Equal(new[] { 3d, 2d }, withPrevious.Values.Select(v => v.NumericValue));

        var delete = Service<IDeleteVariableHistoryQuery>();
        // Deleting by exact original time hides the points of x at 10 and 20 s and of y at 15 s
        // from every later read.
        await delete.Delete(x, T0.AddSeconds(10));
        await delete.Delete(new[] { ("ha_pump", "x", T0.AddSeconds(20)), ("ha_pump", "y", T0.AddSeconds(15)) });
        Assert.Equal(new[] { 1d, 4d }, (await access.GetVariableHistoryAsync(x, T0, T0.AddSeconds(40))).Values.Select(v => v.NumericValue));
        Assert.Empty((await access.GetVariableHistoryAsync(y, T0, T0.AddSeconds(40))).Values);
        // An empty batch is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => delete.Delete(Array.Empty<(string, string, DateTime)>()));
        var previousQuery = Service<IGetVariablesHistoryWithPreviousQuery>();
        // With 10 and 20 s deleted, the previous point before 15 s is the one at 0 s (value 1), so
        // deleted points are skipped when the previous point is picked.
        Assert.Equal(new[] { 4d, 1d }, Assert.Single(await previousQuery.Get(new[] { x }, T0.AddSeconds(15), T0.AddSeconds(40))).Values.Select(v => v.NumericValue));

        // Two points stored with one inserted time are still two points.
        await using (var connection = Service<IClickHouseConnectionProvider>().OpenConnection())
        {
            // Inserts two rows for z directly, at 5 and 25 s, sharing processed time T0 and
            // inserted time T0 + 1 h, with is_deleted 0.
            using var copy = new ClickHouseBulkCopy(connection) { DestinationTableName = "history", ColumnNames = new[] { "var", "original", "processed", "inserted", "quality", "nval", "is_deleted" } };
            await copy.InitAsync();
            await copy.WriteToServerAsync(new[] { 5, 25 }.Select(s => new object[] { SipHash.Hash("ha_pump", "z"), T0.AddSeconds(s), T0, T0.AddHours(1), 192L, (double)s, 0 }).ToArray());
        }
        // The range 0–10 s holds only the point at 5 s and nothing precedes T0, so exactly one
        // value, 5, is expected.
        Assert.Equal(new[] { 5d }, Assert.Single(await previousQuery.Get(new[] { new ObjectVariableName("ha_pump", "z") }, T0, T0.AddSeconds(10))).Values.Select(v => v.NumericValue));
    }

    [Fact]
    public async Task TextValuesAreCountedWhenWritten()
    {
        // These messages carry only the hash, times and value; the returned count of 2 includes
        // the text value, which lands in the sval column.
        var written = await Service<IWriteHistoryQuery>().WriteVariables(new[]
        {
            new VariableMessage { SipHash = SipHash.Hash("tx", "s"), OriginalUtc = T0, ProcessedUtc = T0, Value = new Variant("on") },
            new VariableMessage { SipHash = SipHash.Hash("tx", "n"), OriginalUtc = T0, ProcessedUtc = T0, Value = new Variant(1) }
        });
        Assert.Equal(2, written);
        Assert.Contains(await Rows("SELECT var, sval FROM history"), r => (ulong)r[0] == SipHash.Hash("tx", "s") && (string)r[1] == "on");
    }

    [Fact]
    public async Task MetadataExportFollowsObjects()
    {
        // The exporter creates its tables when it is activated.
        await _silo.Client.GetGrain<IMetaInformationExporterGrain>(Guid.Empty).ClearDbAndFlushCache();
        // Defines a text attribute and then sets it on the variable (V-1) and on the object (A-1),
        // so both attribute tables get a row.
        await _silo.Client.GetGrain<IAttributeRegistryGrain>(Guid.Empty).CreateOrUpdateAttributeAsync(new("mx_serial", "Serial", AttributeDefinition.AttributeKind.Text));
        var variable = Var("x");
        variable.Attributes["mx_serial"] = "V-1";
        var pump = _silo.Client.GetGrain<Contracts.Basic.IBasicGrain>("mx_pump");
        await pump.CreateAsync(new CreateTechnoInstanceCommandModel { Attributes = { ["mx_serial"] = "A-1" }, Variables = { variable } });

        // Export is asynchronous, so the rows are polled.
        await Eventually.True(async () => (await Rows("SELECT obj_name, name FROM variable")).Any(r => (string)r[0] == "mx_pump"), "the variable is exported");
        // The flush writes the attribute tables after the variable table.
        await Eventually.True(async () => (await Rows("SELECT object_name, attr_displayname, attr_val FROM object_attribute_value"))
            .Any(r => (string)r[0] == "mx_pump" && (string)r[1] == "Serial" && (string)r[2] == "A-1"), "the object attribute is exported");
        // The variable-level row carries the variable's own value V-1.
        Assert.Contains(await Rows("SELECT obj_name, attr_val FROM attribute_value"), r => (string)r[0] == "mx_pump" && (string)r[1] == "V-1");

        await pump.UpdateAsync(new UpdateTechnoCommandModel { Variables = new() { Var("x"), Var("z") } });
        // After the update, the object has two exported variables, x and z.
        await Eventually.True(async () => (await Rows("SELECT obj_name, name FROM variable")).Count(r => (string)r[0] == "mx_pump") == 2, "the update is exported");

        await pump.DeleteAsync();
        // Deleting the object removes all of its variable rows.
        await Eventually.True(async () => (await Rows("SELECT obj_name FROM variable")).All(r => (string)r[0] != "mx_pump"), "the delete is exported");

        // An exporter that could not reach the database when it was activated tries again.
        await _silo.Client.GetGrain<IManagementGrain>(0).ForceActivationCollection(TimeSpan.Zero);
        // The collection above deactivated the exporter, so creating mx_valve while the relay is
        // down activates it again with no database; the outage lasts 1 s.
        _silo.ClickHouseDown = true;
        await Basic(_silo.Client, "mx_valve", new[] { Var("x") });
        await Task.Delay(1000);
        _silo.ClickHouseDown = false;
        // The row appears only after the relay is back up.
        await Eventually.True(async () => (await Rows("SELECT obj_name FROM variable")).Any(r => (string)r[0] == "mx_valve"), "the object is exported once the database is back");
        // Clearing and flushing again must not bring back the deleted mx_pump.
        await _silo.Client.GetGrain<IMetaInformationExporterGrain>(Guid.Empty).ClearDbAndFlushCache();
        Assert.DoesNotContain(await Rows("SELECT obj_name FROM variable"), r => (string)r[0] == "mx_pump");
    }

    [Fact]
    public async Task HistorianSchemaIsCreatedOnceAndKept()
    {
        await Write("sc", "x", (0, 1));
        // Runs the startup task again on a database that already holds data; the point written
        // just before must still be in both history and streamer.
        await ActivatorUtilities.CreateInstance<HistorizerStartupTask>(_silo.SiloServices).Execute(CancellationToken.None);
        Assert.Contains(await Rows("SELECT var FROM history"), r => (ulong)r[0] == SipHash.Hash("sc", "x"));
        Assert.Contains(await Rows("SELECT var FROM streamer"), r => (ulong)r[0] == SipHash.Hash("sc", "x"));
    }
}
