/*
 * Orders projects by a depth-first search with three colors. White means unvisited and is the
 * default when a project has no state entry, Gray means on the current path, and Black means
 * finished. A project is appended only after all its dependencies, which is what puts dependencies
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nx.Engine
{
    public static class ProjectGraph
    {
        private const int White = 0, Gray = 1, Black = 2;

        /// <summary>
        /// Returns projects in topological order (dependencies first).
        /// Throws InvalidOperationException on cyclic dependencies.
        /// </summary>
        public static List<NxProject> GetBuildOrder(
            IEnumerable<NxProject> projects, 
            string? targetProjectId = null)
        {
            // ToDictionary throws ArgumentException if two projects share an Id.
            var projectMap = projects.ToDictionary(p => p.Id, p => p);
            var state = new Dictionary<string, int>();
            var results = new List<NxProject>();
            var cyclePath = new List<string>();

            // With a target, only it and its transitive dependencies are returned; an unknown
            // target id gives an empty list.
            if (!string.IsNullOrEmpty(targetProjectId))
            {
                Visit(targetProjectId, projectMap, state, results, cyclePath);
            }
            else
            {
                foreach (var project in projects)
                    Visit(project.Id, projectMap, state, results, cyclePath);
            }

            return results;
        }

        private static void Visit(
            string projectId, 
            Dictionary<string, NxProject> projectMap, 
            Dictionary<string, int> state, 
            List<NxProject> results, 
            List<string> cyclePath)
        {
            // Dependency ids with no matching project are skipped silently rather than reported.
            if (!projectMap.TryGetValue(projectId, out var project)) return;

            state.TryGetValue(projectId, out int status);
            if (status == Black) return;
            // Meeting a Gray node means it is already on the path. With path A, B, C and C
            // depending on A, the message shows A → B → C → A.
            if (status == Gray)
            {
                int cycleStart = cyclePath.IndexOf(projectId);
                var cycle = cyclePath.Skip(cycleStart).Append(projectId);
                throw new InvalidOperationException(
                    $"检测到循环依赖: {string.Join(" → ", cycle)}");
            }

            state[projectId] = Gray;
            cyclePath.Add(projectId);

            foreach (var dep in project.Dependencies)
                Visit(dep, projectMap, state, results, cyclePath);

            state[projectId] = Black;
            cyclePath.Remove(projectId);
            results.Add(project);
        }
    }
}
