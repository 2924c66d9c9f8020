/*
 * Signing contract implemented by AtfSigner: callers build the base string for their kind of call,
 * then pass it to Sign, or to SignWebhook for webhooks.
 */
namespace Mivolin.Atf;

public interface IAtfSigner
{
    string Sign(string baseString);
    string SignWebhook(string baseString);
    string BuildProductBaseString(string action, string type, long unixTimestamp);
    string BuildSingleBaseString(string thirdPartyOrderNumber, long unixTimestamp);
    string BuildBulkBaseString(long unixTimestamp);
    string BuildWebhookBaseString(long unixTimestamp, string rawBody);
}
