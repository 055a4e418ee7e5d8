/*
 * Fetches the history of several variables over one UTC time window by calling the single-variable
 * query once per variable. It returns the results in input order.
 */
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class GetVariablesHistoryByDateTimeQuery : IGetVariablesHistoryByDateTimeQuery
{
    private readonly IGetVariableHistoryByDateTimeQuery _query;

    public GetVariablesHistoryByDateTimeQuery(IGetVariableHistoryByDateTimeQuery query)
        => _query = query;

    public async Task<IReadOnlyCollection<VariableHistory>> Get(
        IEnumerable<ObjectVariableName> variables, 
        DateTime fromUtc, 
        DateTime toUtc)
    {
        var result = new List<VariableHistory>();
        // Each call is awaited before the next one starts. An empty input gives an empty
        // collection, and any failing call aborts the whole result.
        foreach (var variable in variables)
        {
            result.Add(await _query.Get(variable, fromUtc, toUtc));
        }

        return result;
    }
}
