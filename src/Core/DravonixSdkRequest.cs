namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// One call to the service: an HTTP method, a path relative to the base URL and an optional body.
/// </summary>
public sealed class DravonixSdkRequest
{
    public string Method { get; init; } = "GET";

    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Sent as JSON; null sends no body.
    /// </summary>
    public object? Body { get; init; }
}
