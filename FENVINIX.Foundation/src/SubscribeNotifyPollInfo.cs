/*
 * Wraps a polled subscription result in a record with a settable Handled flag that starts false.
 */
namespace FENVINIX.Foundation;

public record SubscribeNotifyPollInfo(SubscriptionCacheTypes.SubscriptionResultPoll Result)
{
    public bool Handled { get; set; } = false;

    public override string ToString()
    {
        // A null Subscription prints only the result, followed by three pipes.
        return $"{ Result.Result }|{ Result.Subscription?.Asset }|{ Result.Subscription?.Path }|{ Result.Subscription?.Format }";
    }
}
