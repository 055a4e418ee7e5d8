/*
 * Read access to stored variable values by UTC time range, for one variable or several in one
 * call.
 */
using Telvalor.Techno.Contracts.Historizer.Models;

namespace Telvalor.Techno.Contracts.Historizer;

public interface IHistoryAccessService
{
    Task<VariableHistory> GetVariableHistoryAsync(ObjectVariableName variable, DateTime dateFromUtc, DateTime dateToUtc);
    Task<IReadOnlyCollection<VariableHistory>> GetVariablesHistoryAsync(IEnumerable<ObjectVariableName> variables, DateTime dateFromUtc, DateTime dateToUtc);
}
