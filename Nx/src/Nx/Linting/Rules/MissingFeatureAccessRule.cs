/*
 * Flags admin endpoints, admin module UI classes, module navigation items and access-control agent
 * actions that lack a feature-level access declaration, using regular expressions and plain text
 * searches instead of a syntax tree. AnalyzeAsync runs up to three independent checks, each gated
 * by path and content tests, and all of them append warnings to one shared list. The endpoint
 * check first collects route-group variable names whose MapGroup statement chains
 * RequireAuthorization or RequireFeatureAccess. It then judges each Map call by its receiver name
 * and by the text up to the next mapping statement. The endpoint, navigation item and agent action
 * checks skip a match when an "nx-lint-disable NX010" marker appears near it.
 */
using System.Text.RegularExpressions;

namespace Nx.Linting.Rules;

public class MissingFeatureAccessRule : ILintRule
{
    /// <summary>
    /// Matches a line that assigns a variable, with or without var, from an expression containing
    /// .MapGroup( before any semicolon; Multiline lets ^ anchor at every line start, and the
    /// captured name is later compared with Map call receivers.
    /// </summary>
    private static readonly Regex RouteGroupAssignmentRegex = new(
        @"^\s*(?:var\s+)?(?<name>[A-Za-z_]\w*)\s*=\s*[^;]*?\.MapGroup\s*\(",
        RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Captures the identifier directly before the dot as the receiver, so for group.MapPost( the
    /// receiver is group and the verb is Post.
    /// </summary>
    private static readonly Regex EndpointMapRegex = new(
        @"(?<receiver>\b[A-Za-z_]\w*)\.Map(?<verb>Get|Post|Put|Patch|Delete|Methods)\s*\(",
        RegexOptions.Compiled);

    /// <summary>
    /// Marks where one endpoint's configuration ends, namely the next line that starts a MapGroup
    /// assignment or a Map verb call, so a RequireFeatureAccess chained onto a later endpoint is
    /// not credited to the current one.
    /// </summary>
    private static readonly Regex EndpointBoundaryRegex = new(
        @"(?m)^\s*(?:(?:var\s+)?[A-Za-z_]\w*\s*=\s*.*?\.MapGroup\s*\(|[A-Za-z_]\w*\.Map(?:Get|Post|Put|Patch|Delete|Methods)\s*\()",
        RegexOptions.Compiled);

    /// <summary>
    /// The attributes group is lazy and stops at the first ")]", so an attribute argument
    /// containing ")]" inside a string cuts the captured text short. The return type may be
    /// qualified with dots or be a tuple.
    /// </summary>
    private static readonly Regex AgentActionRegex = new(
        @"\[SxAgentAction\s*\((?<attributes>[\s\S]*?)\)\]\s*(?:public|private|internal|protected)\s+(?:static\s+)?(?:async\s+)?[\w<>\[\],\s\?\.\(\)]+\s+(?<name>[A-Za-z_]\w*)\s*\(",
        RegexOptions.Compiled);

    /// <summary>
    /// Match returns only the first such class, and the pattern requires IAdminModuleUi to be the
    /// first type listed after the colon.
    /// </summary>
    private static readonly Regex ModuleUiClassRegex = new(
        @"\bclass\s+(?<name>[A-Za-z_]\w*)\s*:\s*IAdminModuleUi\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Accepts a nullable or non-nullable RequiredPermission property written with an accessor
    /// block or an expression body; the search covers the whole file, not just the matched class.
    /// </summary>
    private static readonly Regex ModuleRequiredPermissionRegex = new(
        @"\bAccessPermissionRef\??\s+RequiredPermission\s*(?:\{|=>)",
        RegexOptions.Compiled);

    private static readonly Regex AdminModuleNavItemRegex = new(
        @"new\s+AdminModuleNavItem\s*\(",
        RegexOptions.Compiled);

    public string Id => "NX010";
    public string Name => "缺少功能权限声明";
    public string Description => "Admin endpoint、agent action 或模块导航缺少功能级访问声明";
    public LintSeverity DefaultSeverity => LintSeverity.Warning;
    public bool RequiresAi => false;
    public bool CanAutoFix => false;
    /// <summary>
    /// A PageModel.cs file passes neither the Endpoints.cs nor the ModuleUi.cs or Navigation.cs
    /// suffix test below, so only the agent-action check can report on it.
    /// </summary>
    public string[] FilePatterns => new[] { "*Endpoints.cs", "*PageModel.cs", "*ModuleUi.cs", "*Navigation.cs" };

    public bool IsApplicable(LintContext context)
    {
        // AnalyzeAsync never reads the context, so this flag is the only context-based gate.
        return context.NxContext.IsNextUIRelated;
    }

    public Task<IEnumerable<LintIssue>> AnalyzeAsync(string filePath, string content, LintContext context)
    {
        var issues = new List<LintIssue>();

        // Files that need feature access for protected admin APIs have every Map call held to the
        // requirement; other candidate files flag only calls that already require authorization.
        if (IsAdminEndpointCandidate(filePath, content))
        {
            AnalyzeEndpointMaps(filePath, content, issues, RequiresFeatureAccessForAdminEndpointFile(filePath, content));
        }

        if (IsAdminModuleSurfaceCandidate(filePath, content))
        {
            AnalyzeAdminModuleSurface(filePath, content, issues);
        }

        // The access-control string or constant is matched here, while the attribute check later
        // inspects only the Domain assignment.
        if (content.Contains("[SxAgentAction", StringComparison.Ordinal) &&
            (content.Contains("admin.access-control", StringComparison.OrdinalIgnoreCase) ||
             content.Contains("AccessControlFeatureKey", StringComparison.OrdinalIgnoreCase)))
        {
            AnalyzeAccessControlAgentActions(filePath, content, issues);
        }

        // The analysis is synchronous, so an already-completed task is returned.
        return Task.FromResult<IEnumerable<LintIssue>>(issues);
    }

    public Task<LintFix?> GetFixAsync(LintIssue issue, string content)
    {
        return Task.FromResult<LintFix?>(null);
    }

    /// <summary>
    /// Requires an Endpoints.cs file name plus at least one admin signal: the admin host path, the
    /// admin server namespace, a protected admin API source, or a RequireFeatureAccess( call
    /// already present in the file.
    /// </summary>
    private static bool IsAdminEndpointCandidate(string filePath, string content)
    {
        var normalizedPath = NormalizePath(filePath);
        var isEndpointFile = normalizedPath.EndsWith("endpoints.cs", StringComparison.OrdinalIgnoreCase);
        var isExecutableAdminEndpointHost = normalizedPath.Contains("/admin/nextui.admin.server/", StringComparison.OrdinalIgnoreCase);
        var isHostAdminEndpointSource = content.Contains("namespace NextUI.Admin.Server", StringComparison.Ordinal);
        var isProtectedAdminApiSource = RequiresFeatureAccessForAdminEndpointFile(filePath, content);
        var hasExplicitFeatureAccess = content.Contains("RequireFeatureAccess(", StringComparison.Ordinal);

        // Example: an Endpoints.cs outside the admin host that calls RequireFeatureAccess( once
        // still qualifies, so its other Map calls are checked too.
        return isEndpointFile && (isExecutableAdminEndpointHost ||
               isHostAdminEndpointSource ||
               isProtectedAdminApiSource ||
               hasExplicitFeatureAccess);
    }

    /// <summary>
    /// True when the path lies under one of four listed server source folders or the text names one
    /// of six admin API mapping methods; the folder tests ignore case, the method names do not.
    /// </summary>
    private static bool RequiresFeatureAccessForAdminEndpointFile(string filePath, string content)
    {
        // Backslashes become slashes so that Windows paths match these forward-slash fragments.
        var normalizedPath = NormalizePath(filePath);
        return normalizedPath.Contains("/src/nextui.sites.server/", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.Contains("/src/nextui.servers.server/", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.Contains("/src/nextui.serviceaccounts.server/", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.Contains("/src/nextui.bss.server/", StringComparison.OrdinalIgnoreCase) ||
               content.Contains("MapFormsAdminApi", StringComparison.Ordinal) ||
               content.Contains("MapCommerceOrdersAdminApi", StringComparison.Ordinal) ||
               content.Contains("MapCommentsAdminApi", StringComparison.Ordinal) ||
               content.Contains("MapNewsletterAdminApi", StringComparison.Ordinal) ||
               content.Contains("MapLicenseCodesAdminApi", StringComparison.Ordinal) ||
               content.Contains("MapSelriviaBssAdminApi", StringComparison.Ordinal);
    }

    /// <summary>
    /// All three must hold: a ModuleUi.cs or Navigation.cs file name, a matching src or admin
    /// folder, and a mention of IAdminModuleUi or AdminModuleNavItem.
    /// </summary>
    private static bool IsAdminModuleSurfaceCandidate(string filePath, string content)
    {
        var normalizedPath = NormalizePath(filePath);
        var isModuleSurfaceFile = normalizedPath.EndsWith("moduleui.cs", StringComparison.OrdinalIgnoreCase) ||
                                   normalizedPath.EndsWith("navigation.cs", StringComparison.OrdinalIgnoreCase);
        var isNextUiSourceSurface = normalizedPath.Contains("/src/nextui.", StringComparison.OrdinalIgnoreCase) ||
                                     normalizedPath.Contains("/admin/nextui.admin/", StringComparison.OrdinalIgnoreCase);

        return isModuleSurfaceFile &&
               isNextUiSourceSurface &&
               (content.Contains("IAdminModuleUi", StringComparison.Ordinal) ||
                content.Contains("AdminModuleNavItem", StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs two separate checks: one issue at the first IAdminModuleUi class when no
    /// RequiredPermission property appears anywhere in the file, then one issue per
    /// AdminModuleNavItem construction whose arguments lack a RequiredPermission: named argument.
    /// </summary>
    private void AnalyzeAdminModuleSurface(string filePath, string content, List<LintIssue> issues)
    {
        var uiMatch = ModuleUiClassRegex.Match(content);
        if (uiMatch.Success && !ModuleRequiredPermissionRegex.IsMatch(content))
        {
            // The column is the match offset minus its line's start offset, plus one; a match at
            // offset 57 on a line starting at 50 gives column 8.
            var lineNumber = GetLineNumber(content, uiMatch.Index);
            issues.Add(new LintIssue
            {
                RuleId = Id,
                RuleName = Name,
                Severity = DefaultSeverity,
                Message = $"Admin module '{uiMatch.Groups["name"].Value}' 缺少 IAdminModuleUi.RequiredPermission 功能级入口声明。",
                FilePath = filePath,
                Line = lineNumber,
                Column = uiMatch.Index - GetLineStartIndex(content, lineNumber) + 1,
                CodeSnippet = GetLine(content, lineNumber).Trim(),
                CanAutoFix = false,
                RequiresAi = false
            });
        }

        foreach (Match navMatch in AdminModuleNavItemRegex.Matches(content))
        {
            var suppressionWindow = GetSuppressionWindow(content, navMatch.Index);
            if (IsSuppressed(suppressionWindow))
            {
                continue;
            }

            var invocation = ExtractInvocation(content, navMatch.Index);
            // Only the named-argument form with a colon counts, and a marker inside the argument
            // list also suppresses the item.
            if (invocation.Contains("RequiredPermission:", StringComparison.Ordinal) ||
                invocation.Contains("nx-lint-disable NX010", StringComparison.Ordinal))
            {
                continue;
            }

            var lineNumber = GetLineNumber(content, navMatch.Index);
            issues.Add(new LintIssue
            {
                RuleId = Id,
                RuleName = Name,
                Severity = DefaultSeverity,
                Message = "Admin module navigation item 缺少 RequiredPermission: new(featureKey, action) 功能级入口声明。",
                FilePath = filePath,
                Line = lineNumber,
                Column = navMatch.Index - GetLineStartIndex(content, lineNumber) + 1,
                CodeSnippet = GetLine(content, lineNumber).Trim(),
                CanAutoFix = false,
                RequiresAi = false
            });
        }
    }

    /// <summary>
    /// Collects group flags in a first pass so that a Map call can be judged by its receiver
    /// regardless of how far below the group assignment it appears.
    /// </summary>
    private void AnalyzeEndpointMaps(
        string filePath,
        string content,
        List<LintIssue> issues,
        bool requireFeatureAccessForAllEndpoints)
    {
        // Keyed by variable name alone; a name assigned twice collects flags from both
        // assignments, and none are ever removed.
        var authorizedGroups = new HashSet<string>(StringComparer.Ordinal);
        var featureAccessGroups = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match groupMatch in RouteGroupAssignmentRegex.Matches(content))
        {
            var groupName = groupMatch.Groups["name"].Value;
            // The statement runs to the first semicolon after the assignment start, which covers a
            // fluent chain split across several lines.
            var statement = GetSemicolonStatementFrom(content, groupMatch.Index);

            if (statement.Contains(".RequireAuthorization(", StringComparison.Ordinal))
            {
                authorizedGroups.Add(groupName);
            }

            if (statement.Contains(".RequireFeatureAccess(", StringComparison.Ordinal))
            {
                featureAccessGroups.Add(groupName);
            }
        }

        // Checks run in order: suppression, group feature access, feature access in the endpoint
        // window, then whether access control is required at all.
        foreach (Match endpointMatch in EndpointMapRegex.Matches(content))
        {
            var lineNumber = GetLineNumber(content, endpointMatch.Index);
            var receiverName = endpointMatch.Groups["receiver"].Value;
            var line = GetLine(content, lineNumber);
            var suppressionWindow = GetSuppressionWindow(content, endpointMatch.Index);
            if (IsSuppressed(suppressionWindow))
            {
                continue;
            }

            if (featureAccessGroups.Contains(receiverName))
            {
                continue;
            }

            // Example: a Map call at offset 1000 with the next mapping line at offset 1400 is
            // judged on those 400 characters only.
            var endpointWindow = GetEndpointWindow(content, endpointMatch.Index);
            if (endpointWindow.Contains(".RequireFeatureAccess(", StringComparison.Ordinal))
            {
                continue;
            }

            // Any of the three makes the endpoint need feature access; without one the call is
            // treated as public and skipped.
            var requiresAccessControl = authorizedGroups.Contains(receiverName) ||
                                        endpointWindow.Contains(".RequireAuthorization(", StringComparison.Ordinal) ||
                                        requireFeatureAccessForAllEndpoints;
            if (!requiresAccessControl)
            {
                continue;
            }

            issues.Add(new LintIssue
            {
                RuleId = Id,
                RuleName = Name,
                Severity = DefaultSeverity,
                Message = $"Admin endpoint '{receiverName}.Map{endpointMatch.Groups["verb"].Value}' 已要求授权，但缺少 RequireFeatureAccess(featureKey, action)。",
                FilePath = filePath,
                Line = lineNumber,
                Column = endpointMatch.Index - GetLineStartIndex(content, lineNumber) + 1,
                CodeSnippet = line.Trim(),
                CanAutoFix = false,
                RequiresAi = false
            });
        }
    }

    /// <summary>
    /// Reports access-control agent actions that set neither ReadOnly = true nor RequiresPermission
    /// = true and whose body carries no suppression marker.
    /// </summary>
    private void AnalyzeAccessControlAgentActions(string filePath, string content, List<LintIssue> issues)
    {
        foreach (Match actionMatch in AgentActionRegex.Matches(content))
        {
            var attributes = actionMatch.Groups["attributes"].Value;
            if (!ContainsAccessControlDomain(attributes))
            {
                continue;
            }

            // nameof ties the searched text to the attribute's real property name, so a rename
            // keeps the pattern in step.
            if (ContainsBooleanAssignment(attributes, nameof(SxAgentActionAttribute.ReadOnly), true))
            {
                continue;
            }

            if (ContainsBooleanAssignment(attributes, nameof(SxAgentActionAttribute.RequiresPermission), true))
            {
                continue;
            }

            var lineNumber = GetLineNumber(content, actionMatch.Index);
            // The body is read only to look for the suppression marker.
            var body = ExtractMethodBody(content, actionMatch.Index);
            if (body.Contains("nx-lint-disable NX010", StringComparison.Ordinal))
            {
                continue;
            }

            issues.Add(new LintIssue
            {
                RuleId = Id,
                RuleName = Name,
                Severity = DefaultSeverity,
                Message = $"Access-control agent action '{actionMatch.Groups["name"].Value}' 是非只读操作，但缺少 RequiresPermission = true。",
                FilePath = filePath,
                Line = lineNumber,
                Column = actionMatch.Index - GetLineStartIndex(content, lineNumber) + 1,
                CodeSnippet = GetLine(content, lineNumber).Trim(),
                CanAutoFix = false,
                RequiresAi = false
            });
        }
    }

    /// <summary>
    /// Accepts the literal domain string, nameof(AccessControlFeatureKey) or the bare constant
    /// after Domain =, ignoring case.
    /// </summary>
    private static bool ContainsAccessControlDomain(string attributes)
    {
        return Regex.IsMatch(
            attributes,
            @"Domain\s*=\s*(?:""admin\.access-control""|nameof\s*\(\s*AccessControlFeatureKey\s*\)|AccessControlFeatureKey)",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// For ReadOnly and true the pattern becomes \bReadOnly\s*=\s*true\b, because bool.ToString
    /// yields True and is lowered; ReadOnly = TRUE also matches, ReadOnly = false does not.
    /// </summary>
    private static bool ContainsBooleanAssignment(string text, string propertyName, bool value)
    {
        return Regex.IsMatch(
            text,
            $@"\b{Regex.Escape(propertyName)}\s*=\s*{value.ToString().ToLowerInvariant()}\b",
            RegexOptions.IgnoreCase);
    }

    private static string GetSemicolonStatementFrom(string content, int startIndex)
    {
        var semicolonIndex = content.IndexOf(';', startIndex);
        // With no later semicolon, the rest of the file is returned.
        return semicolonIndex < 0
            ? content[startIndex..]
            : content[startIndex..(semicolonIndex + 1)];
    }

    /// <summary>
    /// Chooses whichever comes first after the attribute, =&gt; or {; an expression body runs to
    /// the next semicolon, and a block body is scanned until its braces balance.
    /// </summary>
    private static string ExtractMethodBody(string content, int attributeIndex)
    {
        var braceIndex = content.IndexOf('{', attributeIndex);
        var expressionBodyIndex = content.IndexOf("=>", attributeIndex, StringComparison.Ordinal);
        if (expressionBodyIndex >= 0 && (braceIndex < 0 || expressionBodyIndex < braceIndex))
        {
            var semicolonIndex = content.IndexOf(';', expressionBodyIndex);
            return semicolonIndex < 0
                ? content[expressionBodyIndex..]
                : content[expressionBodyIndex..(semicolonIndex + 1)];
        }

        if (braceIndex < 0)
        {
            return string.Empty;
        }

        // Example: for { a { } } the depth goes 1, 2, 1, 0, and the slice ends at the last brace;
        // if the braces never balance, the rest of the file is returned.
        var depth = 0;
        for (var index = braceIndex; index < content.Length; index++)
        {
            if (content[index] == '{')
            {
                depth++;
                continue;
            }

            if (content[index] == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return content[braceIndex..(index + 1)];
                }
            }
        }

        return content[braceIndex..];
    }

    /// <summary>
    /// Returns text from startIndex, the new keyword, through the parenthesis that closes the first
    /// (, and ignores parentheses inside double-quoted strings.
    /// </summary>
    private static string ExtractInvocation(string content, int startIndex)
    {
        var openParenIndex = content.IndexOf('(', startIndex);
        if (openParenIndex < 0)
        {
            return string.Empty;
        }

        var depth = 0;
        var inString = false;
        for (var index = openParenIndex; index < content.Length; index++)
        {
            var current = content[index];
            if (inString)
            {
                if (current == '\\')
                {
                    // Skips the escaped character so that \" does not end the string.
                    index++;
                    continue;
                }

                if (current == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (current == '"')
            {
                inString = true;
                continue;
            }

            if (current == '(')
            {
                depth++;
                continue;
            }

            if (current == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return content[startIndex..(index + 1)];
                }
            }
        }

        return content[startIndex..];
    }

    private static bool IsSuppressed(string line)
    {
        return line.Contains("nx-lint-disable NX010", StringComparison.Ordinal);
    }

    private static string GetEndpointWindow(string content, int startIndex)
    {
        const int maxWindow = 2500;
        // The search starts one past the match so the current Map call is not its own boundary;
        // without a later boundary the window is capped at 2500 characters.
        var nextVarMatch = EndpointBoundaryRegex.Match(content, startIndex + 1);
        int endIndex = nextVarMatch.Success
            ? nextVarMatch.Index
            : Math.Min(content.Length, startIndex + maxWindow);
        // Guards against a negative length when the file ends at the match.
        var length = Math.Max(0, endIndex - startIndex);
        return length == 0 ? string.Empty : content.Substring(startIndex, length);
    }

    /// <summary>
    /// Walks back to the third newline or the file start, so the window holds the two lines above
    /// the match's line and that line up to the match, then adds up to 300 characters after it.
    /// </summary>
    private static string GetSuppressionWindow(string content, int startIndex)
    {
        var index = startIndex;
        var newlinesFound = 0;
        while (index > 0 && newlinesFound < 3)
        {
            index--;
            if (content[index] == '\n')
            {
                newlinesFound++;
            }
        }

        // Clamps the tail at the end of the file.
        var tailLength = Math.Min(300, content.Length - startIndex);
        return content.Substring(index, startIndex - index + tailLength);
    }

    /// <summary>
    /// One-based: counts the newlines before the index.
    /// </summary>
    private static int GetLineNumber(string content, int index)
    {
        var lineNumber = 1;
        for (var j = 0; j < index && j < content.Length; j++)
        {
            if (content[j] == '\n')
            {
                lineNumber++;
            }
        }

        return lineNumber;
    }

    private static int GetLineStartIndex(string content, int lineNumber)
    {
        if (lineNumber <= 1)
        {
            return 0;
        }

        var currentLine = 1;
        for (var i = 0; i < content.Length; i++)
        {
            if (content[i] == '\n')
            {
                currentLine++;
                if (currentLine == lineNumber)
                {
                    return i + 1;
                }
            }
        }

        return 0;
    }

    private static string GetLine(string content, int lineNumber)
    {
        // Splits on \n only, so a CRLF line keeps its trailing \r; callers trim it.
        var lines = content.Split('\n');
        return lineNumber > 0 && lineNumber <= lines.Length ? lines[lineNumber - 1] : string.Empty;
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/');
    }
}
