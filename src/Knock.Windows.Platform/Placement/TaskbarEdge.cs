/*
 * Names the screen edge a taskbar sits on; Unknown is the zero default.
 */
namespace Knock.Windows.Platform.Placement;

public enum TaskbarEdge
{
    Unknown,
    Left,
    Top,
    Right,
    Bottom
}
