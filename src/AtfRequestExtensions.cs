/*
 * Attaches the partner id, timestamp and signature headers that an ATF request carries.
 */
using System.Globalization;

namespace Mivolin.Atf;

public static class AtfRequestExtensions
{
    public static void AddAtfHeaders(this HttpRequestMessage request, string partnerId, long unixTimestamp, string signature)
    {
        request.Headers.Add("X-ATF-Partner-ID", partnerId);
        // Invariant culture keeps the timestamp as plain digits whatever the thread's culture is.
        request.Headers.Add("X-ATF-Timestamp", unixTimestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-ATF-Signature", signature);
    }
}
