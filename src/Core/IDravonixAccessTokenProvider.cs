namespace Dravonix.Sdk.Core.Authentication;

/// <summary>
/// Supplies the bearer token sent with each request. Implemented by the library's caller.
/// </summary>
public interface IDravonixAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
