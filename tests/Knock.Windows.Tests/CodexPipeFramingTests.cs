using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Knock.Stubs.CodexDesktop;
using Knock.Windows.App.Composition;
using Knock.Windows.Contracts;
using Knock.Windows.Platform.Codex;

namespace Knock.Windows.Tests;

[Collection(AppHostCollection.Name)]
public sealed class CodexPipeFramingTests
{
    /// <summary>
    /// Parses the text and encodes its root element as one frame; disposing the document afterwards
    /// does not affect the returned bytes.
    /// </summary>
    private static byte[] Frame(string json)
    {
        using var document = JsonDocument.Parse(json);
        return CodexPipeFrameCodec.Encode(document.RootElement);
    }

    [Fact]
    public void FramesSplitAnywhereAreReassembled()
    {
        var bytes = Frame("""{"type":"request","method":"initialize"}""").Concat(Frame("""{"type":"broadcast"}""")).ToArray();
        // Tries every split point with a fresh decoder, so splits inside a length prefix and
        // inside a payload are both covered. Split 2, for example, leaves half of the first prefix
        // for the second Append.
        for (var split = 1; split < bytes.Length; split++)
        {
            var decoder = new CodexPipeFrameDecoder();
            var messages = decoder.Append(bytes.AsSpan(0, split)).Concat(decoder.Append(bytes.AsSpan(split))).ToList();
            Assert.Equal(["request", "broadcast"], messages.Select(message => message.RootElement.GetProperty("type").GetString()));
        }
    }

    /// <summary>
    /// In order: a declared length of zero, two bytes that are not valid UTF-8, a JSON array, and
    /// an object whose type is a number, with a trailing space.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0 })]
    [InlineData(new byte[] { 2, 0, 0, 0, 0xC3, 0x28 })]
    [InlineData(new byte[] { 2, 0, 0, 0, (byte)'[', (byte)']' })]
    [InlineData(new byte[] { 11, 0, 0, 0, (byte)'{', (byte)'"', (byte)'t', (byte)'y', (byte)'p', (byte)'e', (byte)'"', (byte)':', (byte)'1', (byte)'}', (byte)' ' })]
    public void BadFramesFailAndResetTheDecoder(byte[] frame)
    {
        var decoder = new CodexPipeFrameDecoder();
        Assert.Throws<CodexPipeFrameException>(() => decoder.Append(frame));
        // After the throw, the same decoder must still decode one good frame, which shows its
        // buffer was cleared.
        Assert.Single(decoder.Append(Frame("""{"type":"ok"}""")));
    }

    [Fact]
    public void EncodeRefusesMessagesWithoutType()
    {
        using var document = JsonDocument.Parse("""{"method":"x"}""");
        Assert.Throws<CodexPipeFrameException>(() => CodexPipeFrameCodec.Encode(document.RootElement));
        // The prefix, read with BitConverter, must equal the UTF-8 byte length of the payload; on
        // little-endian machines length 2 is the bytes 2, 0, 0, 0 used above.
        Assert.Equal(Encoding.UTF8.GetBytes("""{"type":"x"}""").Length, BitConverter.ToInt32(Frame("""{"type":"x"}"""), 0));
    }

    [Fact]
    public async Task AMessageKeptAfterReadingStopsStaysUsable()
    {
        await using var desktop = CodexDesktopServer.Start();
        await using var transport = new CodexNamedPipeTransport();
        await transport.ConnectAsync();
        using var request = JsonDocument.Parse("""{"type":"request","requestId":"1","method":"initialize","params":{}}""");
        await transport.SendAsync(request.RootElement);
        JsonDocument? kept = null;
        // Breaks out after the first message, so the enumerator is disposed while the document is
        // still held.
        await foreach (var message in transport.ReadAllAsync())
        {
            kept = message;
            break;
        }

        // The kept document must stay readable after reading stops; the using block disposes it
        // afterwards.
        using (kept)
        {
            Assert.Equal("response", kept!.RootElement.GetProperty("type").GetString());
        }
    }

    [Fact]
    public async Task AReplyThatCannotBeWrittenEndsTheConnectionInsteadOfHanging()
    {
        await using var desktop = new NamedPipeServerStream(CodexDesktopServer.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await desktop.WaitForConnectionAsync();
            var prefix = new byte[4];
            await desktop.ReadExactlyAsync(prefix);
            // Reads one whole client frame, sizing the payload from its four-byte prefix.
            await desktop.ReadExactlyAsync(new byte[CodexIpcFrameCodec.ReadPayloadLength(prefix)]);
            // Codex Desktop stops reading, then asks who can handle a client: the reply cannot be written.
            new Socket(new SafeSocketHandle(desktop.SafePipeHandle.DangerousGetHandle(), ownsHandle: false)).Shutdown(SocketShutdown.Receive);
            await desktop.WriteAsync(CodexIpcFrameCodec.EncodeJson("""{"type":"client-discovery-request","requestId":"d1"}"""));
        });

        await using var client = new CodexDesktopIpcClient();
        var turn = client.StartTurnAsync(new VisibleTurnRequest("thread-1", Path.GetTempPath(), "Hello", "room-1", "delivery-1"));
        // The turn must fail with IOException within ten seconds; if it is still waiting then,
        // WaitAsync throws TimeoutException and the test fails.
        await Assert.ThrowsAsync<IOException>(() => turn.WaitAsync(TimeSpan.FromSeconds(10)));
        // Awaiting the server task surfaces any failure on the Desktop side.
        await serving;
    }
}
