/*
 * Exception for failed ATF calls, optionally carrying the service's own message text.
 */
namespace Mivolin.Atf;

public class AtfApiException : Exception
{
    public AtfApiException(string message, string? atfMessage = null) : base(message)
    {
        AtfMessage = atfMessage;
    }

    public string? AtfMessage { get; }
}
