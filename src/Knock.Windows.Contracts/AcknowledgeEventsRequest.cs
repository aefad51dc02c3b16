/*
 * Request record carrying only the cursor position being acknowledged.
 */
namespace Knock.Windows.Contracts;

public sealed record AcknowledgeEventsRequest(long Cursor);
