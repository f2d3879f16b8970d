namespace Dravonix.Sdk.Cache;

/// <summary>
/// Pub/sub channel client.
/// </summary>
public interface IDravonixCacheChannelsClient
{
    /// <summary>
    /// <c>POST /api/v1/channels/{channel}/publish</c> - publish a UTF-8 payload
    /// to a pub/sub channel.
    /// </summary>
    Task PublishAsync(string channel, string message, CancellationToken cancellationToken = default);
}
