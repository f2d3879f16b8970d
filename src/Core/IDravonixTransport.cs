namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// Sends SDK requests to the service.
/// </summary>
public interface IDravonixTransport
{
    /// <summary>
    /// Sends the request and reads the successful answer into <typeparamref name="T"/>.
    /// </summary>
    Task<T> SendAsync<T>(DravonixSdkRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the request and ignores the successful answer's body.
    /// </summary>
    Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default);
}
