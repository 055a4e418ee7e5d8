/*
 * Separate query contracts over the history database, one per operation: a batch write of
 * processed variable messages, deletion of single points or batches, and reads of a whole history
 * or of time ranges.
 */
using Telvalor.Techno.Contracts.Exchange;
using Telvalor.Techno.Contracts.Historizer.Models;

namespace Telvalor.Techno.Contracts.Historizer.Queries;

public interface IWriteHistoryQuery
{
    /// <summary>
    /// Returns the number of rows written.
    /// </summary>
    Task<long> WriteVariables(IReadOnlyCollection<VariableMessage> variableMessages);
}

public interface IDeleteVariableHistoryQuery
{
    Task Delete(ObjectVariableName variableName, DateTime originalTimestamp);
    /// <summary>
    /// Each tuple names one point by object, variable and original timestamp, so points are keyed
    /// by the original time, not the processed one.
    /// </summary>
    Task Delete(IReadOnlyCollection<(string objectName, string varName, DateTime originalTimestamp)> recordsToDelete);
}

public interface IGetVariableHistoryQuery
{
    /// <summary>
    /// Takes no time bounds, unlike the ranged queries below.
    /// </summary>
    Task<VariableHistory> Get(ObjectVariableName variableName);
}

public interface IGetVariableHistoryByDateTimeQuery
{
    Task<VariableHistory> Get(ObjectVariableName variableName, DateTime dateFromUtc, DateTime dateToUtc);
}

public interface IGetVariablesHistoryByDateTimeQuery
{
    /// <summary>
    /// Plural form of the ranged read; it accepts any sequence of variables, while the query with
    /// previous points needs a collection.
    /// </summary>
    Task<IReadOnlyCollection<VariableHistory>> Get(IEnumerable<ObjectVariableName> variables, DateTime fromUtc, DateTime toUtc);
}

/// <summary>
/// The range of each variable plus the last point before it.
/// </summary>
public interface IGetVariablesHistoryWithPreviousQuery
{
    Task<IReadOnlyCollection<VariableHistory>> Get(IReadOnlyCollection<ObjectVariableName> variableNames, DateTime dateFromUtc, DateTime dateToUtc);
}
