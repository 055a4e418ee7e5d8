using Telvalor.Techno.Contracts.Historizer;
using Telvalor.Techno.Contracts.Historizer.Models;
using Telvalor.Techno.Contracts.Historizer.Queries;

namespace Telvalor.Techno.Historizer;

/// <summary>
/// Checks that the requested time range is in order, then passes the call to the single-variable or
/// multi-variable query. No other work is done here.
/// </summary>
public class HistoryAccessService : IHistoryAccessService
{
    private readonly IGetVariableHistoryByDateTimeQuery _getVariableHistoryByDateTimeQuery;

    private readonly IGetVariablesHistoryByDateTimeQuery _getVariablesHistoryByDateTimeQuery;

    public HistoryAccessService(IGetVariableHistoryByDateTimeQuery getVariableHistoryByDateTimeQuery,
        IGetVariablesHistoryByDateTimeQuery getVariablesHistoryByDateTimeQuery)
    {
        _getVariableHistoryByDateTimeQuery = getVariableHistoryByDateTimeQuery;
        _getVariablesHistoryByDateTimeQuery = getVariablesHistoryByDateTimeQuery;
    }
    public async Task<VariableHistory> GetVariableHistoryAsync(ObjectVariableName variable, DateTime dateFromUtc, DateTime dateToUtc)
    {
        // Equal bounds pass this check. For the single-variable query the range includes dateFrom
        // and excludes dateTo, so equal bounds return an empty history.
        if (dateFromUtc > dateToUtc)
        {
            // The check runs before any query, so a reversed range never reaches the database.
            throw new ArgumentException("dateFrom cannot be more than dateTo");
        }

        return await _getVariableHistoryByDateTimeQuery.Get(variable, dateFromUtc, dateToUtc);
    }

    public async Task<IReadOnlyCollection<VariableHistory>> GetVariablesHistoryAsync(IEnumerable<ObjectVariableName> variables, DateTime dateFromUtc, DateTime dateToUtc)
    {
        // Uses the same rule as the single-variable method, with equal bounds allowed and only
        // dateFrom > dateTo rejected.
        if (dateFromUtc > dateToUtc)
        {
            throw new ArgumentException("dateFrom cannot be more than dateTo");
        }

        return await _getVariablesHistoryByDateTimeQuery.Get(variables, dateFromUtc, dateToUtc);
    }
}
