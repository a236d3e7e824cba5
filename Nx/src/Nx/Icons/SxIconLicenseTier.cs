/*
 * Lists three icon license tiers; Free has value zero, so it is what default(SxIconLicenseTier)
 * gives.
 */
namespace Nx.Icons;

public enum SxIconLicenseTier
{
    Free,
    Pro,
    Custom
}
