using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Hands first-use mode requests to the account runtime, bound to the generation of the attempt
/// that prepared it: a request of any other generation is refused.
/// </summary>
internal sealed class AccountBridgeHostDispatcher(AccountBridgeRuntime account)
{
    private long _generation = -1;
    private long _attempt = -1;

    internal void BindAttempt(long generation, long attempt)
    {
        _generation = generation;
        _attempt = attempt;
    }

    internal ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token)
    {
        if (_generation >= 0 && (request.SessionGeneration != _generation || _attempt != _generation))
            throw new InvalidOperationException("firstUse.context_changed");
        return account.DispatchAsync(request, token);
    }
}
