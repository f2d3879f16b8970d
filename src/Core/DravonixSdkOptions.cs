namespace Dravonix.Sdk.Core.Configuration;

/// <summary>
/// Settings for the SDK's transport.
/// </summary>
public sealed class DravonixSdkOptions
{
    /// <summary>
    /// The service's address, for example http://127.0.0.1:5080/.
    /// </summary>
    public Uri? BaseUrl { get; set; }
}
