/*
 * Response envelope holding a read-only list of rooms.
 */
namespace Knock.Windows.Contracts;

public sealed record RoomsResponse(IReadOnlyList<Room> Rooms);
