/*
 * Wraps a subscription result in a record with a settable Handled flag that starts false.
 */
namespace FENVINIX.Foundation;

public record SubscribeNotifyInfo(SubscriptionCacheTypes.SubscriptionResult Result)
{
    public bool Handled { get; set; } = false;

    public override string ToString()
    {
        // A null Subscription gives empty fields between the pipes.
        return $"{ Result.Result }|{ Result.Subscription?.Asset }|{ Result.Subscription?.Path }|{ Result.Subscription?.Format }";
    }
}
