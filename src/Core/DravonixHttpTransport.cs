/*
 * Sends each SDK request over one HttpClient bound to the configured base address. Any body is
 * serialised as JSON with web defaults, and when a token provider is present a bearer header is
 * fetched from it for every call. Both SendAsync overloads go through SendCoreAsync, which returns
 * only successful responses; the typed overload reads the body as JSON and the other disposes it
 * unread. Each failure becomes a DravonixSdkException: the code and message come from the
 * service's error JSON when it parses, and otherwise the code is HTTP_ERROR with a message naming
 * the status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// Sends requests to <see cref="DravonixSdkOptions.BaseUrl"/> with JSON bodies (web defaults), adds
/// the bearer token when a token provider is given, and turns every non-2xx answer into a
/// <see cref="DravonixSdkException"/> carrying the status.
/// </summary>
public sealed class DravonixHttpTransport : IDravonixTransport, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IDravonixAccessTokenProvider? _tokenProvider;

    public DravonixHttpTransport(DravonixSdkOptions options, IDravonixAccessTokenProvider? tokenProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The client is owned by this transport and disposed with it. If BaseUrl is left null, a
        // relative request path fails when it is sent.
        _httpClient = new HttpClient { BaseAddress = options.BaseUrl };
        _tokenProvider = tokenProvider;
    }

    public async Task<T> SendAsync<T>(DravonixSdkRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
        // A body holding JSON null gives default(T) despite the non-null return type.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false))!;
    }

    public async Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task<HttpResponseMessage> SendCoreAsync(DravonixSdkRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Path);
        if (request.Body is not null)
        {
            // The body's runtime type is used instead of object, so every property of the concrete
            // request type is written.
            message.Content = JsonContent.Create(request.Body, request.Body.GetType(), options: JsonOptions);
        }

        if (_tokenProvider is not null)
        {
            // The token is fetched per request, so a provider can hand out a fresh one each time.
            string token = await _tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // The caller never receives a failed response, so it is disposed here.
        using (response)
        {
            int status = (int)response.StatusCode;
            string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            ErrorBody? error = null;
            try
            {
                // A 404 from an unmapped route with an empty body makes Deserialize throw
                // JsonException, which gives HTTP_ERROR with "The service answered with status
                // 404.". A body that is literally null gives a null error and the same fallbacks.
                error = JsonSerializer.Deserialize<ErrorBody>(text, JsonOptions);
            }
            catch (JsonException)
            {
                // Not the service's error JSON: the status alone describes the failure.
            }

            throw new DravonixSdkException(
                error?.Code ?? "HTTP_ERROR",
                error?.Message ?? $"The service answered with status {status}.")
            {
                StatusCode = status,
            };
        }
    }

    private sealed record ErrorBody(string? Code, string? Message);
}
