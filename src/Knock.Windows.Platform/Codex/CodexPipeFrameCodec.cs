/*
 * Converts JSON messages to and from length-prefixed frames, using CodexIpcFrameCodec for the
 * header, and rebuilds frames from arbitrary byte chunks. Encode and DecodePayload both require an
 * object with a non-empty string "type" property. The decoder appends chunks to a growable buffer
 * capped at one maximum frame. After each copy it decodes every complete frame and moves the
 * leftover partial bytes to the front. If any step fails, the documents decoded in that call are
 * disposed and the buffered state is cleared.
 */
using System.Text;
using System.Text.Json;
using Knock.Windows.Contracts;

namespace Knock.Windows.Platform.Codex;

/// <summary>
/// Encodes Codex IPC frames and decodes their payloads.
/// </summary>
public static class CodexPipeFrameCodec
{
    public const int MaximumPayloadBytes = CodexIpcFrameCodec.DefaultMaximumPayloadBytes;
    public const int HeaderBytes = CodexIpcFrameCodec.LengthPrefixBytes;

    /// <summary>
    /// throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which
    /// DecodePayload maps to a frame error; no byte-order mark is written.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public static byte[] Encode(JsonElement message)
    {
        ValidateMessage(message);

        var payload = StrictUtf8.GetBytes(message.GetRawText());
        var payloadLength = payload.Length;
        // Rejects oversized or empty payloads with a frame exception before the header is built.
        if (payloadLength > MaximumPayloadBytes || payloadLength == 0)
        {
            throw new CodexPipeFrameException("The Codex IPC payload has an invalid length.");
        }

        return CodexIpcFrameCodec.Encode(payload, MaximumPayloadBytes);
    }

    public static JsonDocument DecodePayload(ReadOnlySpan<byte> payload)
    {
        JsonDocument document;
        try
        {
            // Decoding to a string first means invalid UTF-8 fails strictly here instead of being
            // accepted by the JSON reader.
            document = JsonDocument.Parse(StrictUtf8.GetString(payload));
        }
        catch (Exception exception) when (exception is DecoderFallbackException or JsonException)
        {
            throw new CodexPipeFrameException("The Codex IPC payload is not valid UTF-8 JSON.", exception);
        }

        try
        {
            // A document that parses but fails validation is disposed, so that its pooled memory
            // is not left to the caller.
            ValidateMessage(document.RootElement);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private static void ValidateMessage(JsonElement message)
    {
        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(type.GetString()))
        {
            throw new CodexPipeFrameException(
                "A Codex IPC message must be an object with a non-empty string type.");
        }
    }
}

public sealed class CodexPipeFrameDecoder
{
    /// <summary>
    /// The largest frame is the header plus the maximum payload, and the buffer never grows beyond
    /// it.
    /// </summary>
    private const int MaximumFrameBytes = CodexPipeFrameCodec.HeaderBytes + CodexPipeFrameCodec.MaximumPayloadBytes;

    private byte[] _buffer = new byte[8192];
    private int _count;

    /// <summary>
    /// Appends a transport chunk and returns complete messages. Ownership of every
    /// returned document is transferred to the caller.
    /// </summary>
    public IReadOnlyList<JsonDocument> Append(ReadOnlySpan<byte> bytes)
    {
        var messages = new List<JsonDocument>();

        try
        {
            while (!bytes.IsEmpty)
            {
                // Copying at most up to one frame's capacity per pass lets large inputs be handled
                // in pieces, with frames drained between the pieces.
                var remainingFrameCapacity = MaximumFrameBytes - _count;
                if (remainingFrameCapacity <= 0)
                {
                    throw new CodexPipeFrameException(
                        "The buffered Codex IPC frame exceeds the maximum size.");
                }

                var chunkLength = Math.Min(bytes.Length, remainingFrameCapacity);
                EnsureCapacity(checked(_count + chunkLength));
                bytes[..chunkLength].CopyTo(_buffer.AsSpan(_count));
                _count += chunkLength;
                bytes = bytes[chunkLength..];
                DrainCompleteFrames(messages);
            }

            return messages;
        }
        catch
        {
            // Documents decoded earlier in this call are disposed on failure, so a throwing Append
            // transfers nothing to the caller.
            foreach (var message in messages)
            {
                message.Dispose();
            }

            Reset();
            throw;
        }
    }

    public void Reset()
    {
        // Only the used part is cleared; the buffer keeps the capacity it has grown to.
        _buffer.AsSpan(0, _count).Clear();
        _count = 0;
    }

    private void DrainCompleteFrames(List<JsonDocument> messages)
    {
        var offset = 0;
        while (_count - offset >= CodexPipeFrameCodec.HeaderBytes)
        {
            var payloadLength = CodexIpcFrameCodec.ReadPayloadLength(
                _buffer.AsSpan(offset, CodexPipeFrameCodec.HeaderBytes));
            // A zero length or an over-limit length makes the whole stream unusable, because frame
            // boundaries can no longer be trusted.
            if (payloadLength is 0 or > CodexPipeFrameCodec.MaximumPayloadBytes)
            {
                throw new CodexPipeFrameException(
                    $"Invalid Codex IPC frame length: {payloadLength}.");
            }

            var frameLength = checked(CodexPipeFrameCodec.HeaderBytes + payloadLength);
            // An incomplete frame stays buffered until a later Append supplies the rest of its
            // bytes.
            if (_count - offset < frameLength)
            {
                break;
            }

            messages.Add(CodexPipeFrameCodec.DecodePayload(
                _buffer.AsSpan(offset + CodexPipeFrameCodec.HeaderBytes, payloadLength)));
            offset += frameLength;
        }

        if (offset == 0)
        {
            return;
        }

        var remaining = _count - offset;
        // The unread bytes are moved to the front; for example, with _count 100 and offset 60,
        // bytes 60–99 become bytes 0–39, bytes 40–99 are zeroed and _count becomes 40.
        _buffer.AsSpan(offset, remaining).CopyTo(_buffer);
        _buffer.AsSpan(remaining, offset).Clear();
        _count = remaining;
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _buffer.Length)
        {
            return;
        }

        // Computing in long avoids int overflow; for example, a length of 8192 and a required 9000
        // give a new capacity of 16384, capped at MaximumFrameBytes.
        var doubled = (long)_buffer.Length * 2;
        var capacity = (int)Math.Min(MaximumFrameBytes, Math.Max(required, doubled));
        Array.Resize(ref _buffer, capacity);
    }
}
