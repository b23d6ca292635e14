/*
 * Keeps hub binding states in memory, one entry per subscription id, so a later upsert for the
 * same subscription replaces the earlier one. Soft delete drops the entry entirely, and after that
 * the find method returns null and listing leaves it out.
 */
using System.Collections.Concurrent;

namespace Jalvivex.Licensing.ClientSDK;

/// <summary>Desktop SDK 使用的内存 Repository 实现。</summary>
public sealed class InMemoryLicensingHubBindingRepository : ILicensingHubBindingRepository
{
    private readonly Dictionary<Guid, HubBindingState> _active = new();

    public Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<HubBindingState>>(_active.Values.OrderBy(b => b.ProductSlug).ToList());

    public Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default)
        => Task.FromResult(_active.TryGetValue(idSubscription, out var b) ? b : null);

    public Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default)
    {
        _active[binding.IdSubscription] = binding;
        return Task.CompletedTask;
    }

    public Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        // Removing an id that has no entry does nothing and raises no error.
        _active.Remove(idSubscription);
        return Task.CompletedTask;
    }
}
