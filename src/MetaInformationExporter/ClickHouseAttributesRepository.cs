/*
 * Keeps variable attribute rows in one ClickHouse table. The constructor picks a plain or
 * replicated MergeTree engine and an optional ON CLUSTER clause from the historian options, and
 * the create and truncate statements both use that clause. Rows are inserted by bulk copy, whose
 * column list must stay in the same order as each row array. Each call opens and disposes its own
 * connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using Microsoft.Extensions.Options;
using Telvalor.Techno.Historizer;
using Telvalor.Techno.Historizer.ClickHouse;

namespace Telvalor.Techno.MetaInformationExporter;

public class ClickHouseAttributesRepository : IAttributesRepository
{
   private const string TableName = "attribute_value";
   private const string IdColumn = "id";
   private const string ObjectNameColumn = "obj_name";
   private const string VarHashColumn = "var_hash";
   private const string AttrNameColumn = "attr_name";
   private const string AttrDisplayNameColumn = "attr_displayname";
   private const string AttrValueColumn = "attr_val";

   private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;
   private readonly string _tableEngine;
   private readonly string _cluster;

   public ClickHouseAttributesRepository(IClickHouseConnectionProvider clickHouseConnectionProvider,
      IOptions<HistorianSection> options)
   {
      _clickHouseConnectionProvider = clickHouseConnectionProvider;
      _tableEngine = options.Value.IsReplicated ? "ReplicatedMergeTree" : "MergeTree";
      // When IsReplicated is false the clause is empty, so create and truncate run only on the
      // connected server.
      _cluster = options.Value.IsReplicated ? $"on cluster {options.Value.ClusterName}" : "";
   }

   public async Task EnsureTableCreatedAsync()
   {
      // IF NOT EXISTS makes repeated calls harmless, but an existing table keeps its old schema
      // even if these columns change.
      var createTableSql = $@"CREATE TABLE IF NOT EXISTS {TableName} {_cluster}
(
   {IdColumn} UInt64,
   {ObjectNameColumn} String,
   {VarHashColumn} UInt64,
   {AttrNameColumn} String,
   {AttrDisplayNameColumn} String,
   {AttrValueColumn} String
)
ENGINE = {_tableEngine}
PRIMARY KEY ({IdColumn})";

      await using var connection = _clickHouseConnectionProvider.OpenConnection();
      await connection.ExecuteStatementAsync(createTableSql);
   }


   public async Task AddRangeAsync(IEnumerable<AttributeDto> attributes)
   {
      var tableColumns = new[]
      {
         IdColumn,
         ObjectNameColumn,
         VarHashColumn,
         AttrNameColumn,
         AttrDisplayNameColumn,
         AttrValueColumn
      };

      // Each array follows the order of tableColumns. The Select is lazy, so attributes is only
      // enumerated when WriteToServerAsync consumes it.
      var values = attributes.Select(a => new object[]
      {
         a.SipHash,a.ObjectName, a.VariableSipHash, a.Name, a.DisplayName, a.Value
      });


      await using var connection = _clickHouseConnectionProvider.OpenConnection();
      using var bulkCopy = new ClickHouseBulkCopy(connection)
      {
         DestinationTableName = TableName,
         ColumnNames = tableColumns
      };

      // InitAsync loads the destination table's column types from the server and must run before
      // any write.
      await bulkCopy.InitAsync();
      await bulkCopy.WriteToServerAsync(values);
   }

   public async Task DeleteAllAsync()
   {
      // Truncation removes every row in the table, not just the rows of a single object.
      var truncateCommand = $"TRUNCATE TABLE IF EXISTS {TableName} {_cluster}";
      await using var connection = _clickHouseConnectionProvider.OpenConnection();
      await connection.ExecuteStatementAsync(truncateCommand);
   }
}
