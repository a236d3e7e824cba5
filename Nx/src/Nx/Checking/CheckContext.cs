/*
 * Carries the project context and verbose flag handed to each checker.
 */
using Nx.Engine;

namespace Nx.Checking;

public class CheckContext
{
    public required NxContext NxContext { get; init; }
    public bool Verbose { get; init; }
}
