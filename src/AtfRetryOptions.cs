namespace Mivolin.Atf;

/// <summary>
/// Attempt count and delay for retrying requests refused with HTTP 401, each kept within a ceiling.
/// </summary>
public class AtfRetryOptions
{
    public const int DefaultMaxAttempts = 4;
    public const int MaxAttemptsCeiling = 10;
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DelayCeiling = TimeSpan.FromSeconds(10);

    public int MaxAttempts { get; set; } = DefaultMaxAttempts;

    public TimeSpan Delay { get; set; } = DefaultDelay;

    /// <summary>
    /// Zero or negative falls back to 4; anything above 10 is capped, e.g. 25 gives 10.
    /// </summary>
    public int EffectiveMaxAttempts
        => MaxAttempts < 1 ? DefaultMaxAttempts : Math.Min(MaxAttempts, MaxAttemptsCeiling);

    /// <summary>
    /// A negative delay falls back to one second; anything above ten seconds is capped; zero is
    /// allowed.
    /// </summary>
    public TimeSpan EffectiveDelay
        => Delay >= TimeSpan.Zero ? (Delay > DelayCeiling ? DelayCeiling : Delay) : DefaultDelay;
}
