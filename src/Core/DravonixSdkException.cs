namespace Dravonix.Sdk.Core.Errors;

/// <summary>
/// An error raised by the SDK itself or answered by the service, identified by <see cref="Code"/>.
/// </summary>
public sealed class DravonixSdkException : Exception
{
    public DravonixSdkException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// The error code, for example INVALID_REQUEST, NOT_FOUND or CONFLICT.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// The HTTP status the service answered with, or null when the SDK raised the error itself.
    /// </summary>
    public int? StatusCode { get; init; }
}
