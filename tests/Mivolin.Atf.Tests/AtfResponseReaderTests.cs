/*
 * Tests AtfResponseReader.ReadAsync on responses built in memory: a success body comes back as
 * JSON, while an HTTP error or a status of failed throws AtfApiException.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Mivolin.Atf.Tests;

public class AtfResponseReaderTests
{
    private static Task<JObject> Read(HttpStatusCode status, string body)
        => AtfResponseReader.ReadAsync(new HttpResponseMessage(status) { Content = new StringContent(body) }, CancellationToken.None);

    [Fact]
    public async Task A_success_reply_comes_back_as_json()
    {
        var json = await Read(HttpStatusCode.OK, "{\"status\":\"ok\",\"state\":\"shipped\"}");

        Assert.Equal("shipped", (string?)json["state"]);
    }

    [Fact]
    public async Task An_http_error_throws_with_the_body_cut_to_300_characters()
    {
        // The body is 301 characters, so the message keeps 299 x's and the y and drops the z.
        var e = await Assert.ThrowsAsync<AtfApiException>(() => Read(HttpStatusCode.BadGateway, new string('x', 299) + "yz"));

        Assert.Equal("ATF returned HTTP 502: " + new string('x', 299) + "y", e.Message);
        // An HTTP error has no ATF message.
        Assert.Null(e.AtfMessage);
    }

    [Theory]
    [InlineData("{\"status\":\"FAILED\",\"message\":\"order 9 not found\"}", "order 9 not found")]
    [InlineData("{\"status\":\"Failed\"}", null)]
    public async Task A_success_reply_with_status_failed_throws_a_business_failure(string body, string? atfMessage)
    {
        // "FAILED" and "Failed" both count as failure, so the status check ignores case; with no
        // message field, the message quotes the whole body.
        var e = await Assert.ThrowsAsync<AtfApiException>(() => Read(HttpStatusCode.OK, body));

        Assert.Equal("ATF business failure: " + (atfMessage ?? body), e.Message);
        Assert.Equal(atfMessage, e.AtfMessage);
    }
}
