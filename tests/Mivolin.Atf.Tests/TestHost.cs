using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Mivolin.Atf.Tests;

/// <summary>
/// Joins the library as a host does: configuration, logging, then AddAtfClient. Only the retry
/// handler's log lines are collected.
/// </summary>
public static class TestHost
{
    public static IServiceCollection Services(Dictionary<string, string?>? settings = null, string sectionName = "Atf")
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                [$"{sectionName}:BaseUrl"] = "http://atf.test/",
                [$"{sectionName}:PartnerId"] = "p1",
                [$"{sectionName}:ApiSecret"] = "api-secret",
                [$"{sectionName}:WebhookSecret"] = "hook-secret",
            })
            .AddInMemoryCollection(settings ?? new())
            .Build();
        return new ServiceCollection()
            .AddFakeLogging(options => options.FilteredCategories.Add(typeof(AtfAuthRetryHandler).FullName!))
            .AddAtfClient(configuration, sectionName);
    }
}
