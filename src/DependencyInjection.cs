using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Mivolin.Atf;

public static class DependencyInjection
{
    /// <summary>
    /// Retry settings come from the "Retry" subsection of the same section, e.g.
    /// Atf:Retry:MaxAttempts.
    /// </summary>
    public static IServiceCollection AddAtfClient(this IServiceCollection services, IConfiguration configuration, string sectionName = "Atf")
    {
        services.Configure<AtfOptions>(options => configuration.GetSection(sectionName).Bind(options));
        services.Configure<AtfRetryOptions>(options =>
            BindRetryOptions(options, configuration.GetSection(sectionName).GetSection("Retry")));

        services.AddSingleton<IAtfSigner, AtfSigner>();
        // Transient so each HttpClient pipeline gets its own handler instance, as delegating
        // handlers cannot be shared.
        services.AddTransient<AtfAuthRetryHandler>();
        return services;
    }

    /// <summary>
    /// Binds the retry tunables leniently: a value that cannot be parsed falls back to an out-of-range value,
    /// which the effective settings replace with the defaults, instead of failing the options binding.
    /// </summary>
    private static void BindRetryOptions(AtfRetryOptions options, IConfigurationSection retrySection)
    {
        var maxAttempts = retrySection[nameof(AtfRetryOptions.MaxAttempts)];
        if (maxAttempts is not null)
        {
            // An unparsable count becomes 0, which EffectiveMaxAttempts turns into the default of
            // 4.
            options.MaxAttempts = int.TryParse(maxAttempts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
        }

        var delay = retrySection[nameof(AtfRetryOptions.Delay)];
        if (delay is not null)
        {
            // An unparsable delay becomes one negative tick, which EffectiveDelay turns into the
            // default of one second.
            options.Delay = TimeSpan.TryParse(delay, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : TimeSpan.FromTicks(-1);
        }
    }
}
