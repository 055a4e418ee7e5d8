/*
 * Orleans-serializable state holding a map from strings to unique string sets, plus a flag that
 * starts true.
 */
using System.Collections.Generic;

namespace Telvalor.Techno.Historizer
{
    [Orleans.GenerateSerializer]
    public class HistorizerState
    {
        [Orleans.Id(0)]
        public Dictionary<string, HashSet<string>> VariablesByObject { get; set; } = new();
        [Orleans.Id(1)]
        public bool IsLoadingServiceAccessible { get; set; } = true;
    }
}
