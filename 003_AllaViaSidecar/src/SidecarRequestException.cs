/*
 * An exception whose Code pairs a request failure with its user-facing message.
 */
namespace AllaVia.Sidecar;

internal sealed class SidecarRequestException(string code, string message) : Exception(message)
{
    internal string Code { get; } = code;
}
