/*
 * Settings bound from configuration: the service base address, the partner id, and the request and
 * webhook signing secrets.
 */
namespace Mivolin.Atf;

public class AtfOptions
{
    public string BaseUrl { get; set; } = string.Empty;
    public string PartnerId { get; set; } = string.Empty;
    public string ApiSecret { get; set; } = string.Empty;
    public string WebhookSecret { get; set; } = string.Empty;
}
