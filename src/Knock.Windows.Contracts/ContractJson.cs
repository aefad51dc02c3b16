/*
 * Shares one set of serializer options for the contract records: camelCase property names matched
 * case-sensitively, numbers accepted only as JSON numbers, unknown properties skipped, and enums
 * written as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

public static class ContractJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            NumberHandling = JsonNumberHandling.Strict,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
    }
}
