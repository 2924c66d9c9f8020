/*
 * Builds the dot-separated strings that ATF signatures cover and signs them with HMAC-SHA256,
 * using the API secret for requests and the webhook secret for webhooks.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace Mivolin.Atf;

public class AtfSigner : IAtfSigner
{
    private readonly AtfOptions options;

    public AtfSigner(IOptions<AtfOptions> options)
    {
        this.options = options.Value;
    }

    public string BuildBulkBaseString(long unixTimestamp)
        => $"{options.PartnerId}.bulk.{unixTimestamp}";

    /// <summary>
    /// For partner P, order 123 and timestamp 42 this gives "P.123.42".
    /// </summary>
    public string BuildSingleBaseString(string thirdPartyOrderNumber, long unixTimestamp)
        => $"{options.PartnerId}.{thirdPartyOrderNumber}.{unixTimestamp}";

    public string BuildProductBaseString(string action, string type, long unixTimestamp)
        => $"{options.PartnerId}.{action}.{type}.{unixTimestamp}";

    public string BuildWebhookBaseString(long unixTimestamp, string rawBody)
        => $"{unixTimestamp}.{rawBody}";

    public string Sign(string baseString) => Hmac(options.ApiSecret, baseString);

    public string SignWebhook(string baseString) => Hmac(options.WebhookSecret, baseString);

    private static string Hmac(string secret, string baseString)
    {
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // Convert.ToHexString yields uppercase, so the result is lowered to 64 lowercase hex
        // characters.
        return Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(baseString))).ToLowerInvariant();
    }
}
