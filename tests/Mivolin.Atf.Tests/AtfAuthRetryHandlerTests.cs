/*
 * Drives a subclass of AtfAuthRetryHandler inside a named HttpClient whose primary handler replays
 * canned replies in order and records each request with its body read at send time. The subclass
 * records each requested wait instead of sleeping, so a test finishes at once yet can check the
 * delays. Each test queues replies, sends one request, then checks the attempt count, the waits,
 * what every attempt carried and the single log line. Client() must run before log is read,
 * because it assigns log.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Options;

namespace Mivolin.Atf.Tests;

public class AtfAuthRetryHandlerTests
{
    /// <summary>
    /// Stays null until Client() builds the provider and takes its fake log collector.
    /// </summary>
    private FakeLogCollector log = null!;
    /// <summary>
    /// The same instance is the primary handler of every client built here, so Sent sees every
    /// attempt.
    /// </summary>
    private readonly QueuedHandler partner = new();
    /// <summary>
    /// Filled by WaitRecordingHandler, one entry per wait before a resend.
    /// </summary>
    private readonly List<TimeSpan> waits = new();

    /// <summary>
    /// The retry handler in a named client as a back end adds it, over the queued replies.
    /// </summary>
    private HttpClient Client(string maxAttempts = "4")
    {
        // A Delay of "00:00:02" is what the tests expect back as TimeSpan.FromSeconds(2).
        var settings = new Dictionary<string, string?> { ["Atf:Retry:MaxAttempts"] = maxAttempts, ["Atf:Retry:Delay"] = "00:00:02" };
        var services = TestHost.Services(settings);
        // ActivatorUtilities resolves the options and logger from the container and takes waits as
        // the extra argument.
        services.AddHttpClient("atf", client => client.BaseAddress = new Uri("http://atf.test/"))
            .AddHttpMessageHandler(provider => ActivatorUtilities.CreateInstance<WaitRecordingHandler>(provider, waits))
            .ConfigurePrimaryHttpMessageHandler(() => partner);
        var host = services.BuildServiceProvider();
        log = host.GetFakeLogCollector();
        return host.GetRequiredService<IHttpClientFactory>().CreateClient("atf");
    }

    [Fact]
    public async Task A_get_refused_twice_is_sent_again_on_fresh_connections_and_logged_once_answered()
    {
        // The first reply carries two ids, yet the expected log shows only "a" for it, and "-" for
        // the second reply, which has none.
        partner.Enqueue(HttpStatusCode.Unauthorized, "", "a", "b");
        partner.Enqueue(HttpStatusCode.Unauthorized);
        partner.Enqueue(HttpStatusCode.OK, "", "c");
        // The content and the header let the test check that both reach every resend.
        using var request = new HttpRequestMessage(HttpMethod.Get, "orders/7") { Content = new StringContent("body") };
        request.Headers.Add("X-ATF-Partner-ID", "p1");

        using var response = await Client().SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(3, partner.Sent.Count);
        // Three attempts give two waits, one before each resend.
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2)], waits);
        Assert.All(partner.Sent, sent =>
        {
            // Connection: close is expected on every attempt, the first included.
            Assert.True(sent.Request.Headers.ConnectionClose);
            Assert.Equal("p1", sent.Request.Headers.GetValues("X-ATF-Partner-ID").Single());
            Assert.Equal("text/plain", sent.Request.Content!.Headers.ContentType!.MediaType);
            Assert.Equal("body", sent.Body);
        });
        // Two refusals followed by a success still give exactly one line, a warning.
        var line = Assert.Single(log.GetSnapshot());
        Assert.Equal(LogLevel.Warning, line.Level);
        Assert.Contains("after 3 attempts", line.Message);
        Assert.EndsWith("x-sucuri-id per attempt: a, -, c", line.Message);
    }

    [Fact]
    public async Task A_get_refused_every_time_hands_back_the_last_401_and_logs_an_error()
    {
        // Four refusals match the expected default of four attempts, so the queue ends empty; a
        // fifth attempt would find no reply.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            partner.Enqueue(HttpStatusCode.Unauthorized, $"denied {attempt}");
        }

        // Zero attempts falls back to the default of four.
        using var response = await Client("0").GetAsync("orders/7");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // "denied 4" shows that the last refusal is returned, not the first.
        Assert.Equal("denied 4", await response.Content.ReadAsStringAsync());
        Assert.Equal(4, partner.Sent.Count);
        var line = Assert.Single(log.GetSnapshot());
        Assert.Equal(LogLevel.Error, line.Level);
        Assert.Contains("after 4 attempts", line.Message);
    }

    /// <summary>
    /// A POST stops at the first 401 and is returned as is; a HEAD is sent again and gets the
    /// queued OK.
    /// </summary>
    [Theory]
    [InlineData("POST", HttpStatusCode.Unauthorized, 1)]
    [InlineData("HEAD", HttpStatusCode.OK, 2)]
    public async Task Only_idempotent_methods_are_retried(string method, HttpStatusCode status, int attempts)
    {
        partner.Enqueue(HttpStatusCode.Unauthorized);
        partner.Enqueue(HttpStatusCode.OK);

        using var response = await Client().SendAsync(new HttpRequestMessage(new HttpMethod(method), "orders/7"));

        Assert.Equal(status, response.StatusCode);
        Assert.Equal(attempts, partner.Sent.Count);
        Assert.Equal(attempts - 1, waits.Count);
        // A POST logs nothing; the HEAD that got through logs its warning.
        Assert.Equal(attempts - 1, log.Count);
    }

    /// <summary>
    /// Plays the partner: it returns queued replies first in, first out.
    /// </summary>
    private sealed class QueuedHandler : HttpMessageHandler
    {
        private readonly Queue<HttpResponseMessage> replies = new();

        /// <summary>
        /// Each attempt's request, with its body copied as text, or null when it has no content.
        /// </summary>
        public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = new();

        public void Enqueue(HttpStatusCode status, string body = "", params string[] sucuriIds)
        {
            var reply = new HttpResponseMessage(status) { Content = new StringContent(body) };
            if (sucuriIds.Length > 0)
            {
                // All the given ids go on one x-sucuri-id header, as separate values.
                reply.Headers.Add("x-sucuri-id", sucuriIds);
            }

            replies.Enqueue(reply);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read here, since a retry's message is disposed once its attempt ends.
            Sent.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            // Throws on an empty queue, so a test that makes more attempts than it queued fails
            // instead of waiting.
            return replies.Dequeue();
        }
    }

    /// <summary>
    /// Takes the waits list as a third constructor argument, which ActivatorUtilities supplies.
    /// </summary>
    private sealed class WaitRecordingHandler : AtfAuthRetryHandler
    {
        private readonly List<TimeSpan> waits;

        public WaitRecordingHandler(IOptions<AtfRetryOptions> options, ILogger<AtfAuthRetryHandler> logger, List<TimeSpan> waits)
            : base(options, logger)
        {
            this.waits = waits;
        }

        // The waits are recorded rather than slept, as DelayAsync allows.
        protected override Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            waits.Add(delay);
            return Task.CompletedTask;
        }
    }
}
