/*
 * Immutable record holding a task's working, output and workspace-root directory paths.
 */
namespace Knock.Windows.App.Composition;

internal sealed record CodexTaskWorkspace(
    string WorkingDirectory,
    string OutputDirectory,
    string WorkspaceRoot);
