/*
 * Contract for asynchronously obtaining a Guid install identifier, cancellable by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Licensing.ClientSDK;

public interface IInstallIdentityStore
{
    Task<Guid> GetOrCreateInstallIdAsync(CancellationToken cancellationToken = default);
}
