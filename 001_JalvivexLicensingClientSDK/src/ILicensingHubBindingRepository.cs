/*
 * Contract for asynchronously storing hub binding state keyed by subscription Guid: list the
 * active bindings, find one active binding or null, insert or update a binding, and soft delete
 * one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Licensing.ClientSDK;

public interface ILicensingHubBindingRepository
{
    Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default);

    Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default);

    Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default);

    Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default);
}
