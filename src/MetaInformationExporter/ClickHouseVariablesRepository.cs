/*
 * Keeps a ClickHouse table named variable with one row of descriptive columns per variable, keyed
 * by its hash. The table is created if absent, using the engine and ON CLUSTER clause derived from
 * HistorianSection's replication settings. Rows are bulk-inserted with ClickHouseBulkCopy, and the
 * table can be truncated. Each operation opens its own connection and disposes it when finished.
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

namespace Telvalor.Techno.MetaInformationExporter
{
  public class ClickHouseVariablesRepository: IVariablesRepository
  {
    private const string TableName = "variable";
    private const string VarHashColumn = "var_hash";
    private const string ObjectNameColumn = "obj_name";
    private const string TemplateNameColumn = "template_name";
    private const string NameColumn = "name";
    private const string DisplayNameColumn = "display_name";
    private const string KindColumn = "kind";
    private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;
    private readonly string _tableEngine;
    private readonly string _cluster;

    public ClickHouseVariablesRepository(IClickHouseConnectionProvider clickHouseConnectionProvider, IOptions<HistorianSection> options)
    {
      _clickHouseConnectionProvider = clickHouseConnectionProvider;
      // When replicated, the engine is ReplicatedMergeTree and DDL gets "on cluster" plus
      // ClusterName. Otherwise the engine is MergeTree and the clause is empty.
      _tableEngine = options.Value.IsReplicated ? "ReplicatedMergeTree" : "MergeTree";
      _cluster = options.Value.IsReplicated ? $"on cluster {options.Value.ClusterName}" : "";
    }
    
    public async Task EnsureTableCreatedAsync()
    {
      var query = @$"CREATE TABLE IF NOT EXISTS {TableName} {_cluster}
(
   {VarHashColumn} UInt64,
   {ObjectNameColumn} String,
   {TemplateNameColumn} String,
   {NameColumn} String,
   {DisplayNameColumn} String,
   {KindColumn} String
)
ENGINE = {_tableEngine}
PRIMARY KEY ({VarHashColumn})";

      await using var connection = _clickHouseConnectionProvider.OpenConnection();
      await connection.ExecuteStatementAsync(query);
    }

    public async Task AddRangeAsync(IEnumerable<VariableDto> variables)
    {
      var columns = new[] { VarHashColumn, ObjectNameColumn, TemplateNameColumn, NameColumn, DisplayNameColumn, KindColumn };
      // The value order must match the columns array. A null template name is stored as an empty
      // string because the column is a plain String.
      var values = variables.Select(v => new object[] { v.VariableSipHash, v.ObjectName, v.ObjectTemplateName ?? string.Empty, v.VariableName, v.VariableDisplayName, v.VariableKind});
      
      await using var connection = _clickHouseConnectionProvider.OpenConnection();
        
      using var bulkCopy = new ClickHouseBulkCopy(connection)
      {
        DestinationTableName = TableName,
        ColumnNames = columns
      };
      
      // The bulk copy is initialised against the destination table before rows are streamed to it.
      await bulkCopy.InitAsync();
      await bulkCopy.WriteToServerAsync(values);
    }

    public async Task DeleteAllAsync()
    {
      // Truncation removes all rows but keeps the table; with a cluster clause it applies across
      // the cluster.
      var query = $"TRUNCATE TABLE IF EXISTS {TableName} {_cluster}";

      await using var connection = _clickHouseConnectionProvider.OpenConnection();
      await connection.ExecuteStatementAsync(query);
    }
  }
}
