/*
 * Decides which kind of project the context root holds. A type set in configuration wins.
 * Otherwise a framework checkout is recognized by its core project ids or their source folders,
 * and an application by any .csproj under the root that references a package with the prefix.
 * Anything else is generic. The two helpers at the end map each type to a display label and a
 * short identifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Nx.Engine
{
    public static class ProjectTypeDetector
    {
        public static ProjectType Detect(NxContext context)
        {
            // 1. 配置文件优先
            var configType = context.Config.GetProjectType();
            if (configType.HasValue) return configType.Value;

            // 2. 自动检测
            if (IsNextUIFramework(context)) return ProjectType.NextUIFramework;
            // The framework check runs first, so a framework tree whose projects also reference
            // the packages is still reported as the framework.
            if (IsNextUIApp(context)) return ProjectType.NextUIApp;
            return ProjectType.Generic;
        }

        private static bool IsNextUIFramework(NxContext context)
        {
            // 检查项目列表中是否包含 NextUI 核心项目
            string[] coreProjects = { "NextUI.Core", "NextUI.Blazor", "NextUI.Tokens" };
            // Array Contains uses ordinal equality, so ids must match the core names exactly,
            // including case.
            if (context.Config.Projects.Any(p => coreProjects.Contains(p.Id))) return true;

            // 检查标志目录是否存在
            string[] flagDirs = { "src/NextUI.Core", "src/NextUI.Blazor", "src/NextUI.Tokens" };
            return flagDirs.Any(path => Directory.Exists(Path.Combine(context.RootDirectory, path)));
        }

        private static bool IsNextUIApp(NxContext context)
        {
            // 递归扫描根目录下的 .csproj
            foreach (var file in FindCsprojFiles(context.RootDirectory))
            {
                // Stops at the first match, and because enumeration is lazy, the rest of the tree
                // is not walked.
                if (ReferencesNextUI(file)) return true;
            }
            return false;
        }

        private static IEnumerable<string> FindCsprojFiles(string rootDir)
        {
            // Compared case-insensitively with each folder's last path segment, so folders named
            // Bin or OBJ at any depth are skipped too.
            var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "bin", "obj", "node_modules", ".git", "packages"
            };

            return EnumerateCsprojFiles(rootDir, excludeDirs);
        }

        private static IEnumerable<string> EnumerateCsprojFiles(string dir, HashSet<string> excludeDirs)
        {
            // 遍历当前目录的 .csproj
            IEnumerable<string> files;
            // Only access denial is caught here, ending this branch quietly; other exceptions are
            // not handled in this method.
            try
            {
                files = Directory.EnumerateFiles(dir, "*.csproj");
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }

            // Files in a directory are yielded before any subdirectory is entered, so shallower
            // projects are checked first.
            foreach (var file in files)
                yield return file;

            // 递归遍历子目录（排除特定目录）
            IEnumerable<string> subDirs;
            try
            {
                subDirs = Directory.EnumerateDirectories(dir);
            }
            catch (UnauthorizedAccessException)
            {
                yield break;
            }

            foreach (var subDir in subDirs)
            {
                var dirName = Path.GetFileName(subDir);
                if (!excludeDirs.Contains(dirName))
                {
                    foreach (var subFile in EnumerateCsprojFiles(subDir, excludeDirs))
                        yield return subFile;
                }
            }
        }

        /// <summary>
        /// Any exception yields false, including malformed XML, a file with a DTD (prohibited by
        /// the settings), or an unreadable file. Only Include attributes count, so Update entries
        /// are ignored. Include "nextui.blazor" matches, but "NextUIExtras" does not.
        /// </summary>
        private static bool ReferencesNextUI(string csprojPath)
        {
            try
            {
                // 禁用外部实体解析防止 XXE 攻击
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using var reader = XmlReader.Create(csprojPath, settings);
                var content = System.Xml.Linq.XDocument.Load(reader)
                    .Descendants("PackageReference")
                    .Select(e => e.Attribute("Include")?.Value)
                    .Where(v => v != null);

                return content.Any(p => p!.StartsWith("NextUI.", StringComparison.OrdinalIgnoreCase) || 
                                      p.Equals("NextUI", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Unknown enum values get a fallback label, while GetShortName maps them to the generic
        /// identifier instead.
        /// </summary>
        public static string GetDisplayName(ProjectType type) => type switch
        {
            ProjectType.Generic => "通用 .NET 项目",
            ProjectType.NextUIFramework => "NextUI Framework",
            ProjectType.NextUIApp => "NextUI 应用项目",
            _ => "未知"
        };

        public static string GetShortName(ProjectType type) => type switch
        {
            ProjectType.Generic => "generic",
            ProjectType.NextUIFramework => "nextui-framework",
            ProjectType.NextUIApp => "nextui-app",
            _ => "generic"
        };
    }
}
