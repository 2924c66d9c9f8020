/*
 * Checks that AddAtfClient binds its options from whichever section it is given and registers the
 * signer and the retry handler, and that the retry settings fall back to defaults or are held
 * under a ceiling.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Mivolin.Atf.Tests;

public class DependencyInjectionTests
{
    [Fact]
    public void AddAtfClient_binds_the_named_section_and_resolves_the_signer_and_the_handler()
    {
        // The section is named "Partner", so passing this test shows the name is used rather than
        // a fixed "Atf".
        using var provider = TestHost.Services(sectionName: "Partner").BuildServiceProvider();

        var options = provider.GetRequiredService<IOptions<AtfOptions>>().Value;
        Assert.Equal(
            ("http://atf.test/", "p1", "api-secret", "hook-secret"),
            (options.BaseUrl, options.PartnerId, options.ApiSecret, options.WebhookSecret));
        Assert.IsType<AtfSigner>(provider.GetRequiredService<IAtfSigner>());
        Assert.NotNull(provider.GetRequiredService<AtfAuthRetryHandler>());
    }

    /// <summary>
    /// Missing or unreadable values give 4 attempts and 1 second; 25 and 30 seconds are held to 10
    /// and 10; zero attempts becomes 4, but a zero delay stays zero.
    /// </summary>
    [Theory]
    [InlineData(null, null, 4, 1)]
    [InlineData("7", "00:00:03", 7, 3)]
    [InlineData("many", "soon", 4, 1)]
    [InlineData("25", "00:00:30", 10, 10)]
    [InlineData("0", "00:00:00", 4, 0)]
    public void Retry_settings_are_bound_leniently_and_kept_under_their_ceilings(string? maxAttempts, string? delay, int attempts, int seconds)
    {
        var settings = new Dictionary<string, string?> { ["Atf:Retry:MaxAttempts"] = maxAttempts, ["Atf:Retry:Delay"] = delay };
        using var provider = TestHost.Services(settings).BuildServiceProvider();

        var retry = provider.GetRequiredService<IOptions<AtfRetryOptions>>().Value;
        // The raw bound values are not read; the checks go through the Effective properties.
        Assert.Equal(attempts, retry.EffectiveMaxAttempts);
        Assert.Equal(TimeSpan.FromSeconds(seconds), retry.EffectiveDelay);
    }
}
