/*
 * Frames JSON messages as a four-byte little-endian unsigned length followed by the UTF-8 payload,
 * and unpacks them again. EncodeJson and DecodeJson wrap Encode and TryDecode with strict UTF-8
 * conversion, so invalid text throws instead of being replaced. Every path shares
 * ValidatePayloadLength, which rejects empty payloads and any over the caller's maximum. TryDecode
 * suits streaming reads: it returns false until a whole frame is buffered and reports
 * bytesConsumed so the caller can drop that many bytes and try again.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace Knock.Windows.Contracts;

/// <summary>
/// Test vector pairing canonical JSON with its expected prefix and frame as hex; the canonicalJSON
/// key is fixed, since the camelCase policy would produce canonicalJson.
/// </summary>
public sealed record CodexIpcFrameVector(
    string Name,
    [property: JsonPropertyName("canonicalJSON")] string CanonicalJson,
    int PayloadBytes,
    string LengthPrefixHex,
    string FrameHex);

public static class CodexIpcFrameCodec
{
    public const int LengthPrefixBytes = 4;
    public const int DefaultMaximumPayloadBytes = 256 * 1024 * 1024;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] EncodeJson(
        string json,
        int maximumPayloadBytes = DefaultMaximumPayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(json);
        return Encode(StrictUtf8.GetBytes(json), maximumPayloadBytes);
    }

    public static byte[] Encode(
        ReadOnlySpan<byte> payload,
        int maximumPayloadBytes = DefaultMaximumPayloadBytes)
    {
        ValidatePayloadLength(payload.Length, maximumPayloadBytes);

        // Every byte is overwritten below, prefix then payload, so the array needs no zeroing; a
        // 2-byte payload such as {} gives a 6-byte frame starting 02 00 00 00.
        var frame = GC.AllocateUninitializedArray<byte>(checked(LengthPrefixBytes + payload.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(frame, checked((uint)payload.Length));
        payload.CopyTo(frame.AsSpan(LengthPrefixBytes));
        return frame;
    }

    public static int ReadPayloadLength(ReadOnlySpan<byte> prefix)
    {
        if (prefix.Length < LengthPrefixBytes)
        {
            throw new InvalidDataException("A Codex IPC frame needs a four-byte length prefix.");
        }

        var value = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        // The prefix is unsigned, so values above int.MaxValue, such as FF FF FF FF, cannot become
        // an int length and are rejected.
        if (value > int.MaxValue)
        {
            throw new InvalidDataException("The Codex IPC payload length exceeds the supported range.");
        }

        return (int)value;
    }

    public static bool TryDecode(
        ReadOnlySpan<byte> buffer,
        out byte[] payload,
        out int bytesConsumed,
        int maximumPayloadBytes = DefaultMaximumPayloadBytes)
    {
        payload = [];
        bytesConsumed = 0;

        if (buffer.Length < LengthPrefixBytes)
        {
            return false;
        }

        var payloadLength = ReadPayloadLength(buffer);
        // Length is validated before completeness, so a zero or oversized prefix throws at once
        // instead of waiting for bytes that may never arrive.
        ValidatePayloadLength(payloadLength, maximumPayloadBytes);

        var frameLength = checked(LengthPrefixBytes + payloadLength);
        if (buffer.Length < frameLength)
        {
            return false;
        }

        payload = buffer.Slice(LengthPrefixBytes, payloadLength).ToArray();
        bytesConsumed = frameLength;
        return true;
    }

    public static string DecodeJson(
        ReadOnlySpan<byte> frame,
        int maximumPayloadBytes = DefaultMaximumPayloadBytes)
    {
        if (!TryDecode(frame, out var payload, out var bytesConsumed, maximumPayloadBytes))
        {
            throw new InvalidDataException("The Codex IPC frame is incomplete.");
        }

        // Trailing bytes after the first frame are an error here; TryDecode reads several frames
        // from one buffer.
        if (bytesConsumed != frame.Length)
        {
            throw new InvalidDataException("Expected exactly one Codex IPC frame.");
        }

        return StrictUtf8.GetString(payload);
    }

    private static void ValidatePayloadLength(int payloadLength, int maximumPayloadBytes)
    {
        if (maximumPayloadBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumPayloadBytes), "The maximum payload size must be positive.");
        }

        if (payloadLength <= 0)
        {
            throw new InvalidDataException("A Codex IPC JSON payload cannot be empty.");
        }

        if (payloadLength > maximumPayloadBytes)
        {
            throw new InvalidDataException($"The Codex IPC payload is {payloadLength} bytes; the maximum is {maximumPayloadBytes} bytes.");
        }
    }
}
