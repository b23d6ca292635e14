/*
 * Contract for a hub license coordinator: synchronous checks and status lookups per product slug
 * or per subscription Guid, snapshot lists of all statuses, and two cancellable asynchronous
 * calls, RevalidateAllAsync and TickAsync, whose behaviour rests with the implementation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Licensing.ClientSDK;

public interface IHubLicenseValidationCoordinator
{
    bool IsProductOperational(string productSlug);
    bool IsProductEnabled(string productSlug);
    HubLicenseProductStatus GetProductStatus(string productSlug);
    HubLicenseBindingStatus GetBindingStatus(Guid idSubscription);
    IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot();
    IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot();

    Task RevalidateAllAsync(CancellationToken cancellationToken = default);

    Task TickAsync(CancellationToken cancellationToken = default);
}
