/*
 * Contract for an asynchronous internet check with token and millisecond timeout, plus change
 * event.
 */
namespace ZenmeRel.Interfaces
{
    public interface FCOIConnectivity
    {
        Task<Boolean> CheckForInternetConnectionAsync(CancellationToken oCt, int nTimeoutMs = 10000);

        event EventHandler<Boolean> InternetAvailabilityChange;
    }
}
