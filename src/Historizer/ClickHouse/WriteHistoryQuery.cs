/*
 * Persists variable messages into the ClickHouse history table by bulk copy. Each message becomes
 * a row of seven values, put in a numeric or a string batch by its value kind; messages of any
 * other kind are dropped. The two batches are written one after the other, each over its own
 * connection, and the result is the sum of rows both copies report.
 */
using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;

using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Historizer.Queries;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Historizer.ClickHouse;

namespace Telvalor.Techno.Historizer.ClickHouse {

    public class WriteHistoryQuery : IWriteHistoryQuery {

        private readonly IClickHouseConnectionProvider _clickHouseConnectionProvider;

        /// <summary>
        /// Column order must match the object arrays built in WriteVariables; numeric rows fill
        /// nval, string rows fill sval, and the other six columns are shared.
        /// </summary>
        private readonly string[] _numericColumns = {
            "var",
            "original",
            "processed",
            "inserted",
            "quality",
            "nval",
            "is_deleted"
        };

        private readonly string[] _stringColumns = {
            "var",
            "original",
            "processed",
            "inserted",
            "quality",
            "sval",
            "is_deleted"
        };

        public WriteHistoryQuery(IClickHouseConnectionProvider clickHouseConnectionProvider) {
            _clickHouseConnectionProvider = clickHouseConnectionProvider;
        }

        public async Task<long> WriteVariables(IReadOnlyCollection<VariableMessage> variableMessages) {
            List<object[]> numericVariables = new List<object[]>();
            List<object[]> stringVariables = new List<object[]>();

            // Use UtcNow as insertion time, shifted by one tick per written row.
            DateTime now = DateTime.UtcNow;
            // Counter starts at 1 and advances only for kept rows, giving each a distinct
            // insertion time: first row now plus 1 tick, second now plus 2.
            int i = 1;
            foreach (VariableMessage variableMessage in variableMessages) {
                switch (variableMessage.Value.Kind) {
                    case VariantKind.Numeric:
                        // IsDeleted is stored as 1 or 0.
                        numericVariables.Add(new object[] {
                            variableMessage.SipHash,
                            variableMessage.OriginalUtc,
                            variableMessage.ProcessedUtc,
                            now.AddTicks(i),
                            variableMessage.Quality,
                            variableMessage.Value.NumericValue,
                            variableMessage.IsDeleted ? 1 : 0
                        }); break;
                    case VariantKind.String:
                        stringVariables.Add(new object[] {
                            variableMessage.SipHash,
                            variableMessage.OriginalUtc,
                            variableMessage.ProcessedUtc,
                            now.AddTicks(i),
                            variableMessage.Quality,
                            variableMessage.Value.StringValue,
                            variableMessage.IsDeleted ? 1 : 0
                        }); break;
                    // continue skips the increment, so a dropped message uses up no tick.
                    default:
                        // Unsupported kind of value.
                        continue;
                }

                ++i;
            }

            // Both batches target the same table with different column lists; if the numeric write
            // throws, the string batch is not written.
            long numericCount = await WriteToDatabase(numericVariables, "history", _numericColumns);
            long stringCount = await WriteToDatabase(stringVariables, "history", _stringColumns);

            return numericCount + stringCount;
        }

        private async Task<long> WriteToDatabase(
            IReadOnlyCollection<object[]> objects,
            string tableName,
            IReadOnlyCollection<string> columns) {
            // An empty batch returns 0 without opening a connection.
            if (objects.Count == 0) {
                // Nothing to persist.
                return 0;
            }

            // Connection and bulk copy are disposed when the method returns.
            await using ClickHouseConnection connection = _clickHouseConnectionProvider.OpenConnection();

            using ClickHouseBulkCopy bulkCopy = new ClickHouseBulkCopy(connection) {
                DestinationTableName = tableName,
                ColumnNames = columns
            };

            // The bulk copy is initialized before any rows are sent.
            await bulkCopy.InitAsync();
            await bulkCopy.WriteToServerAsync(objects);
            // The count comes from the bulk copy itself, not from the size of the batch.
            return bulkCopy.RowsWritten;
        }
    }
}
