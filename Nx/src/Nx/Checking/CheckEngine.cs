/*
 * Keeps a fixed list of five project checkers and runs them against a CheckContext built over the
 * shared NxContext. Running all checkers filters by each checker's own applicability test and
 * awaits them one after another, so results come back grouped in list order. Running one checker
 * by id skips that test.
 */
using Nx.Engine;

namespace Nx.Checking;

/// <summary>Holds the project checkers and runs them for nx check.</summary>
public class CheckEngine
{
    private readonly NxContext _context;
    /// <summary>
    /// List order is both the run order and the order ListCheckers reports.
    /// </summary>
    private readonly List<IProjectChecker> _checkers =
    [
        new Checkers.PackageVersionChecker(),
        new Checkers.ServiceRegistrationChecker(),
        new Checkers.StaticAssetsChecker(),
        new Checkers.LaunchSettingsChecker(),
        new Checkers.LocalizationChecker()
    ];

    public CheckEngine(NxContext context)
    {
        _context = context;
    }

    public IEnumerable<(string Id, string Name, string Description, bool AppliesToProject)> ListCheckers()
    {
        // Applicability is judged here with Verbose left unset.
        var checkContext = new CheckContext { NxContext = _context };
        return _checkers.Select(c => (c.Id, c.Name, c.Description, c.IsApplicable(checkContext)));
    }

    /// <summary>Runs every applicable checker in registration order.</summary>
    public async Task<List<CheckResult>> RunAllChecksAsync(bool verbose)
    {
        var checkContext = new CheckContext { NxContext = _context, Verbose = verbose };
        var results = new List<CheckResult>();
        foreach (var checker in _checkers.Where(c => c.IsApplicable(checkContext)))
        {
            // Checkers are awaited one at a time, so none overlaps another. An exception from one
            // checker ends the whole run.
            results.AddRange(await checker.CheckAsync(checkContext));
        }
        return results;
    }

    /// <summary>Runs one checker by id (ignoring case), applicable or not; an unknown id gives no results.</summary>
    public async Task<List<CheckResult>> RunCheckerAsync(string checkerId, bool verbose)
    {
        var checker = _checkers.FirstOrDefault(c => string.Equals(c.Id, checkerId, StringComparison.OrdinalIgnoreCase));
        if (checker == null) return [];
        return (await checker.CheckAsync(new CheckContext { NxContext = _context, Verbose = verbose })).ToList();
    }
}
