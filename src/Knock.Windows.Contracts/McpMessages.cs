/*
 * JSON-RPC tool-call request; Id stays a raw JsonElement, accepting numeric or string ids.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public sealed record McpToolCallRequest(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    JsonElement Id,
    string Method,
    McpToolCallParameters Params);
