/*
 * Records for MCP tool calls over JSON-RPC: call parameters, success and error envelopes, and a
 * health body. Arguments, ids and content stay as raw JSON elements.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

/// <summary>MCP tool call request parameters.</summary>
public sealed record McpToolCallParameters(string Name, IReadOnlyDictionary<string, JsonElement> Arguments);

/// <summary>
/// Id is a JsonElement, so a request's id passes through whether it is a string or a number.
/// </summary>
public sealed record McpToolCallSuccess([property: JsonPropertyName("jsonrpc")] string JsonRpc, JsonElement Id, McpToolCallResult Result);

public sealed record McpToolCallResult(IReadOnlyList<JsonElement> Content, JsonElement StructuredContent);

public sealed record McpToolCallError([property: JsonPropertyName("jsonrpc")] string JsonRpc, JsonElement Id, McpError Error);

/// <summary>
/// Data defaults to null when an error carries no extra payload.
/// </summary>
public sealed record McpError(int Code, string Message, JsonElement? Data = null);

/// <summary>Local-runtime health body.</summary>
public sealed record LocalMcpHealth(bool Ok, string Service, bool Configured);
