namespace Knock.Windows.Core;

/// <summary>
/// Marker interface with no members.
/// </summary>
public interface IGatewayCommand;
