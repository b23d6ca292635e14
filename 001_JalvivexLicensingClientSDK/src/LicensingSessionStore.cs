/*
 * Holds one machine session taken from an attach response and hands out a machine token,
 * refreshing it through the licensing client when it is near expiry. Load must run first, because
 * GetMachineTokenAsync throws while MachineId is empty. GetStatusAsync uses the current token to
 * fetch the license status, verifies any returned assertion, and keeps that assertion as the
 * stored one.
 */
using Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Licensing.ClientSDK;

public sealed class LicensingSessionStore
{
    private readonly ILicensingClient _client;
    private readonly ILicenseAssertionVerifier _verifier;
    private readonly TimeSpan _refreshSkew;

    public LicensingSessionStore(ILicensingClient client, ILicenseAssertionVerifier verifier, TimeSpan? refreshSkew = null)
    {
        _client = client;
        _verifier = verifier;
        // Margin before expiry at which a token counts as stale; it defaults to one minute.
        _refreshSkew = refreshSkew ?? TimeSpan.FromMinutes(1);
    }

    public Guid IdEndpoint { get; private set; }

    public string MachineId { get; private set; } = string.Empty;

    public string MachineSignature { get; private set; } = string.Empty;

    public string MachineToken { get; private set; } = string.Empty;

    public DateTime TokenExpiresAt { get; private set; }

    public LicenseAssertionDto? LicenseAssertion { get; private set; }

    /// <summary>
    /// Overwrites every session field, so a second call replaces the earlier session entirely.
    /// </summary>
    public void Load(AttachClientResponse attach)
    {
        if (attach == null) throw new ArgumentNullException(nameof(attach));

        IdEndpoint = attach.IdEndpoint;
        MachineId = attach.MachineId;
        MachineSignature = attach.MachineSignature;
        MachineToken = attach.MachineToken;
        TokenExpiresAt = attach.ExpiresAt;
        LicenseAssertion = attach.LicenseAssertion;
    }

    public async Task<string> GetMachineTokenAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(MachineId))
            throw new InvalidOperationException("No client session loaded. Call Load after AttachClientAsync.");

        var now = DateTime.UtcNow;
        // Compared against UtcNow, so TokenExpiresAt is read as UTC. With the default skew, a
        // token expiring in 90 seconds is reused (now+60s < expiry), while one expiring in 30
        // seconds is refreshed.
        if (now.Add(_refreshSkew) < TokenExpiresAt && !string.IsNullOrEmpty(MachineToken))
            return MachineToken;

        // A refresh needs the stored MachineId and MachineSignature and replaces only the token
        // and its expiry.
        var refreshed = await _client.RefreshMachineSessionAsync(MachineId, MachineSignature, cancellationToken);
        MachineToken = refreshed.MachineToken;
        TokenExpiresAt = refreshed.ExpiresAt;
        return MachineToken;
    }

    public async Task<LicenseStatusResponse> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var token = await GetMachineTokenAsync(cancellationToken);
        var status = await _client.GetLicenseStatusAsync(token, cancellationToken);
        // Verification throws before the stored assertion is assigned, so a failing assertion
        // leaves the previous one in place. A null assertion skips verification and clears the
        // stored value.
        if (status.LicenseAssertion != null)
            _verifier.VerifyOrThrow(status.LicenseAssertion);

        LicenseAssertion = status.LicenseAssertion;
        return status;
    }
}
