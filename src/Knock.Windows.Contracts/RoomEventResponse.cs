/*
 * Response envelope holding one room event under an Event property.
 */
namespace Knock.Windows.Contracts;

public sealed record RoomEventResponse(RoomEvent Event);
