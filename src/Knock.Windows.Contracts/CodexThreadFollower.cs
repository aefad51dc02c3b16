/*
 * Holds method and field names as plain strings; the record itself validates none of them.
 */
using System.Collections.Generic;

namespace Knock.Windows.Contracts;

public sealed record CodexThreadFollowerContract(
    string StartMethod,
    string SteerMethod,
    string TargetField,
    IReadOnlyList<string> DeliveryIdFields,
    string RoomMetadataField,
    string InactiveTurnFallback,
    string ProjectlessHandoffMethod);
