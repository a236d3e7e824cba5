/*
 * Lists three project kinds; Generic has value zero, so it is what default(ProjectType) gives.
 */
namespace Nx.Engine;

public enum ProjectType
{
    Generic,
    NextUIFramework,
    NextUIApp
}
