/*
 * Gateway command carrying avatar bytes and a content type; equality compares Content by memory
 * region, not by bytes.
 */
namespace Knock.Windows.Core;

public sealed record UploadAvatarCommand(ReadOnlyMemory<byte> Content, string ContentType) : IGatewayCommand;
