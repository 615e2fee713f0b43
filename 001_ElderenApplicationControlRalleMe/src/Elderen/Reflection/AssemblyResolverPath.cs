/*
 * Describes one search folder; AssemblyResolver tries lower Priority first and skips names that
 * Match rejects.
 */
using System.Text.RegularExpressions;

namespace Elderen.Reflection;

public class AssemblyResolverPath
{
    public string Name { get; set; }
    public string Path { get;set; }
    public int Priority { get; set; }
    public Regex Match { get; set; }
}
