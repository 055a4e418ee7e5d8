using System.Text.RegularExpressions;

namespace Telvalor.Techno.Contracts;

public static class NamingRules
{
    /// <summary>
    /// A letter or underscore, then letters, digits or underscores.
    /// </summary>
    public static readonly Regex AttributeNameRuleRegex = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
}
