/*
 * Plain settings holder for a run on Windows, with optional Parallels virtual machine choice and
 * diagnostics: port, summary printing, summary timeout.
 */
using System.CommandLine;
using Nx.Engine;
using Spectre.Console;

namespace Nx.Commands;

internal sealed class NxWindowsRunInvocationOptions
{
    public bool ForceParallels { get; set; }
    public string? ParallelsVmName { get; set; }
    public int? DiagnosticsPort { get; set; }
    public bool PrintDiagnosticsSummary { get; set; } = true;
    public int DiagnosticsSummaryTimeoutSeconds { get; set; } = 20;
}
