using System.Security.Cryptography;
using Knock.Windows.Infrastructure.Storage;

namespace Knock.Windows.App.Composition;

internal sealed record CodexTaskWorkspace(
    string WorkingDirectory,
    string OutputDirectory,
    string WorkspaceRoot);
