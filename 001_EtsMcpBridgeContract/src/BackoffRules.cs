/*
 * Picks the wait before a retry. A positive server hint up to 30 seconds wins; otherwise attempts
 * 1, 2 and 3 wait 2, 4 and 8 seconds, and null means no further wait is given.
 */
namespace EtsMcp.BridgeContract;

public static class BackoffRules
{
    public static readonly TimeSpan AttemptOneWait = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan AttemptTwoWait = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan AttemptThreeWait = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan RetryAfterCap = TimeSpan.FromSeconds(30);

    public static TimeSpan? NextDelay(int attempt, TimeSpan? retryAfter)
    {
        if (retryAfter is { } hint)
        {
            // A 45-second hint returns null rather than being clamped to 30, while a zero or
            // negative hint falls through to the schedule.
            if (hint > RetryAfterCap)
            {
                return null;
            }

            if (hint > TimeSpan.Zero)
            {
                return hint;
            }
        }

        return attempt switch
        {
            1 => AttemptOneWait,
            2 => AttemptTwoWait,
            3 => AttemptThreeWait,
            _ => null
        };
    }
}
