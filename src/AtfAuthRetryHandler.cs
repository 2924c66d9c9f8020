using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Mivolin.Atf;

/// <summary>
/// Retries requests refused with HTTP 401, with a delay between attempts, and closes the connection after
/// each attempt so that the next one goes out on a fresh connection. Only idempotent requests (GET, HEAD)
/// are retried; a 401 that survives every attempt is returned to the caller.
/// </summary>
public class AtfAuthRetryHandler : DelegatingHandler
{
    private readonly AtfRetryOptions options;
    private readonly ILogger<AtfAuthRetryHandler> logger;

    public AtfAuthRetryHandler(IOptions<AtfRetryOptions> options, ILogger<AtfAuthRetryHandler> logger)
    {
        this.options = options.Value;
        this.logger = logger;
    }

    /// <summary>
    /// The x-sucuri-id of the response of each attempt is logged, so the failures can be told apart.
    /// </summary>
    private const string SucuriIdHeaderName = "x-sucuri-id";
    private const string SucuriIdMissingPlaceholder = "-";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Non-idempotent methods get a single attempt, so POST and the like are sent once and a
        // 401 is returned as is.
        var maxAttempts = IsIdempotent(request.Method) ? options.EffectiveMaxAttempts : 1;

        var sucuriIds = new List<string>();
        HttpResponseMessage? response = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
            {
                await DelayAsync(options.EffectiveDelay, cancellationToken);
            }

            // The first attempt reuses the caller's message; later attempts need a clone because a
            // sent message cannot be sent again.
            using var attemptRequest = attempt == 1 ? null : await CloneAsync(request, cancellationToken);
            var current = attemptRequest ?? request;

            // Closing the connection after every attempt forces the next attempt onto a fresh connection.
            current.Headers.ConnectionClose = true;
            // Setting ConnectionClose also marks the caller's own message on the first attempt.
            response = await base.SendAsync(current, cancellationToken);
            sucuriIds.Add(GetSucuriId(response));

            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                if (attempt > 1)
                {
                    logger.LogWarning(
                        "ATF request to {RequestPath} succeeded after {AttemptCount} attempts, having been retried past HTTP 401; x-sucuri-id per attempt: {SucuriIds}",
                        request.RequestUri?.PathAndQuery,
                        attempt,
                        string.Join(", ", sucuriIds));
                }

                return response;
            }

            // Every refused response but the last is disposed; the last one is kept so the caller
            // still gets the 401 body and headers.
            if (attempt < maxAttempts)
            {
                response.Dispose();
            }
        }

        // A single-attempt request that got 401 is not logged, since no retry happened.
        if (maxAttempts > 1)
        {
            logger.LogError(
                "ATF request to {RequestPath} failed after {AttemptCount} attempts, every one HTTP 401; x-sucuri-id per attempt: {SucuriIds}",
                request.RequestUri?.PathAndQuery,
                maxAttempts,
                string.Join(", ", sucuriIds));
        }

        // The loop runs at least once, so response is set whenever this line is reached.
        return response!;
    }

    /// <summary>
    /// Only the first value is used when the header repeats; "-" marks an attempt whose response
    /// had no header.
    /// </summary>
    private static string GetSucuriId(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues(SucuriIdHeaderName, out var values))
        {
            foreach (var value in values)
            {
                return value;
            }
        }

        return SucuriIdMissingPlaceholder;
    }

    private static bool IsIdempotent(HttpMethod method)
        => method == HttpMethod.Get || method == HttpMethod.Head;

    /// <summary>
    /// Virtual so the wait between attempts can be replaced without changing the retry logic.
    /// </summary>
    protected virtual Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        => Task.Delay(delay, cancellationToken);

    /// <summary>
    /// HttpRequestMessage is single-use, so a retry has to be a fresh message built from the original,
    /// carrying the same options, headers and body.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage original, CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(original.Method, original.RequestUri)
        {
            Version = original.Version,
            VersionPolicy = original.VersionPolicy
        };

        foreach (var option in original.Options)
        {
            ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;
        }

        foreach (var header in original.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (original.Content is not null)
        {
            // The original body is read fully into memory so each clone carries its own copy of
            // the bytes.
            var bytes = await original.Content.ReadAsByteArrayAsync(cancellationToken);
            var content = new ByteArrayContent(bytes);
            foreach (var header in original.Content.Headers)
            {
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            clone.Content = content;
        }

        return clone;
    }
}
