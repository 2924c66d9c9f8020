/*
 * Checks AtfSigner's base strings and signatures against fixed values. The signer comes from
 * TestHost's container, so partner p1, "api-secret" and "hook-secret" are its settings. A change
 * to a base string's field order or separator breaks both the string check and the signature
 * check.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Mivolin.Atf.Tests;

/// <summary>
/// The signatures were computed outside the code: printf '%s' BASE | openssl dgst -sha256 -hmac SECRET
/// </summary>
public class AtfSignerTests
{
    /// <summary>
    /// The partner id is taken from configuration, which is why the bulk and product strings
    /// contain p1 without it being passed.
    /// </summary>
    private readonly IAtfSigner signer = TestHost.Services().BuildServiceProvider().GetRequiredService<IAtfSigner>();

    [Fact]
    public void A_request_is_signed_with_the_api_secret_and_carries_the_three_headers()
    {
        var baseString = signer.BuildSingleBaseString("A-7", 1700000000);
        var signature = signer.Sign(baseString);
        using var request = new HttpRequestMessage(HttpMethod.Get, "orders/A-7");
        request.AddAtfHeaders("p1", 1700000000, signature);

        // The fields run partner id, order number, timestamp, joined by dots, the same order the
        // stub server uses to build its own check.
        Assert.Equal("p1.A-7.1700000000", baseString);
        Assert.Equal("2671c575f9267257821af5ad311418582b86c3c15d54c2d683c1960ff9c71073", signature);
        Assert.Equal("p1", request.Headers.GetValues("X-ATF-Partner-ID").Single());
        Assert.Equal("1700000000", request.Headers.GetValues("X-ATF-Timestamp").Single());
        Assert.Equal(signature, request.Headers.GetValues("X-ATF-Signature").Single());
    }

    [Fact]
    public void A_webhook_is_checked_over_its_raw_body_with_the_webhook_secret()
    {
        var baseString = signer.BuildWebhookBaseString(1700000000, "{\"event\":\"paid\"}");

        Assert.Equal("1700000000.{\"event\":\"paid\"}", baseString);
        // Uses the webhook secret; signing the same text with Sign would give a different value.
        Assert.Equal("369089e893602b3a63b38f1c892fef55661d211677648d2143666b7f0c7a9dd7", signer.SignWebhook(baseString));
    }

    [Fact]
    public void The_bulk_and_product_base_strings_keep_their_fields_in_order()
    {
        // Bulk has no order number, so the literal "bulk" fills the middle field.
        Assert.Equal("p1.bulk.1700000000", signer.BuildBulkBaseString(1700000000));
        Assert.Equal("p1.create.sku.1700000000", signer.BuildProductBaseString("create", "sku", 1700000000));
    }
}
