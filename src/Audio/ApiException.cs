/*
 * An error reply from a server, or a failed request: its code and its message; the message falls
 * back to the code when the reply has none.
 */
using System.Text.Json.Nodes;

namespace Audio;

public sealed class ApiException : Exception
{
    public ApiException(string code, string? message, JsonObject? data)
        : base(string.IsNullOrEmpty(message) ? code : message)
    {
        Code = code;
    }

    public string Code { get; }
}
