// A back end's part: the Atf section of its configuration, a named HttpClient with the retry handler,
// a signed order request read with AtfResponseReader, and a webhook check.
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Mivolin.Atf;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddAtfClient(builder.Configuration);
builder.Services.AddHttpClient("Atf", (services, client) =>
        client.BaseAddress = new Uri(services.GetRequiredService<IOptions<AtfOptions>>().Value.BaseUrl))
    .AddHttpMessageHandler<AtfAuthRetryHandler>();
using var host = builder.Build();

var config = builder.Configuration;
var signer = host.Services.GetRequiredService<IAtfSigner>();

if (config["WebhookFile"] is { } webhookFile)
{
    // The signature covers the body exactly as received, so the file's bytes are not trimmed or reparsed.
    var rawBody = Encoding.UTF8.GetString(File.ReadAllBytes(webhookFile));
    var expected = signer.SignWebhook(signer.BuildWebhookBaseString(long.Parse(config["WebhookTimestamp"]!), rawBody));
    var matches = expected == config["WebhookSignature"];
    Console.WriteLine(matches ? "Webhook signature matches." : "Webhook signature does not match.");
    return matches ? 0 : 1;
}

if (config["Order"] is not { } order)
{
    Console.WriteLine("Usage: --Order N | --WebhookFile F --WebhookTimestamp T --WebhookSignature S");
    return 2;
}

var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
using var request = new HttpRequestMessage(HttpMethod.Get, $"orders/{order}");
var partnerId = host.Services.GetRequiredService<IOptions<AtfOptions>>().Value.PartnerId;
request.AddAtfHeaders(partnerId, timestamp, signer.Sign(signer.BuildSingleBaseString(order, timestamp)));

var client = host.Services.GetRequiredService<IHttpClientFactory>().CreateClient("Atf");
try
{
    using var response = await client.SendAsync(request);
    Console.WriteLine(await AtfResponseReader.ReadAsync(response, CancellationToken.None));
    return 0;
}
catch (AtfApiException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
