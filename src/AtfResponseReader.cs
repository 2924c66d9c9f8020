/*
 * Turns an ATF response into a JSON object, throwing AtfApiException on an unsuccessful HTTP
 * status or a body whose status is failed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivolin.Atf;

public static class AtfResponseReader
{
    public static async Task<JObject> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read before the status check so the error can quote it.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new AtfApiException($"ATF returned HTTP {(int)response.StatusCode}: {Truncate(body)}");
        }

        var json = JObject.Parse(body);
        var status = json["status"]?.ToString();
        // Matching ignores case, so "FAILED" also throws; a missing status field passes.
        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
        {
            var atfMessage = json["message"]?.ToString();
            throw new AtfApiException("ATF business failure: " + (atfMessage ?? Truncate(body)), atfMessage);
        }
        return json;
    }

    /// <summary>
    /// Keeps at most 300 characters so a large body cannot flood the message.
    /// </summary>
    private static string Truncate(string v) => v.Length > 300 ? v[..300] : v;
}
