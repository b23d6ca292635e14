/*
 * Shared helpers for licensing calls. A rule failure raises LicensingException with the HTTP
 * status to answer. Catalogue helpers load a subscription's product and check its slug.
 * Fingerprint helpers validate a machine fingerprint and hash its stable fields, each with a
 * domain label, into ids and credential hashes. The audit helper writes success or denied rows
 * whose correlation id, client IP and timestamp come from LicensingRequestContext and
 * LicensingTokenClock.
 */
using System.Text.Json;
using DBMS;
using Jalvivex.Licensing.ClientSDK;
using Jalvivex.Licensing.Server.Host;
using Models;

namespace Jalvivex.Licensing.Server;

/// <summary>A licensing rule refused the call; the message is shown to the caller with StatusCode.</summary>
public sealed class LicensingException : Exception
{
    public LicensingException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

internal static class LicensingCatalogue
{
    /// <summary>
    /// The product loads first, so a missing product answers 404 before the slug is checked; the
    /// slug is trimmed and compared ignoring case, so ' Tools ' matches 'tools'.
    /// </summary>
    internal static void EnsureProductSlugMatches(DBAccess db, Subscription subscription, string? productSlug)
    {
        var product = RequireProduct(db, subscription.IdProduct);
        if (!string.Equals(product.Slug, productSlug?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new LicensingException("productSlug does not match the subscription's product.", 400);
    }

    internal static Product RequireProduct(DBAccess db, Guid idProduct) =>
        db.Product.Get(idProduct) ?? throw new LicensingException("Product not found.", 404);

    /// <summary>
    /// A blank name becomes 'Subscription ' followed by the id in hyphenated D format.
    /// </summary>
    internal static string ResolveDisplayName(Subscription subscription) =>
        string.IsNullOrWhiteSpace(subscription.Name) ? $"Subscription {subscription.Id:D}" : subscription.Name;
}

/// <summary>
/// Stable ids derived from a machine fingerprint. Only ProductInstanceId and HostnameHash take
/// part, so the entitlements query can rebuild the same ids from those two fields.
/// </summary>
internal static class LicensingFingerprint
{
    /// <summary>
    /// Callers must pass this check before the derive methods, which call Trim on both fields and
    /// would fail on null.
    /// </summary>
    internal static void ValidateFingerprint(MachineFingerprintDto? fingerprint)
    {
        if (fingerprint is null)
            throw new LicensingException("Machine fingerprint is required.", 400);
        if (fingerprint.SchemaVersion != 1)
            throw new LicensingException("Machine fingerprint schemaVersion must be 1.", 400);
        if (string.IsNullOrWhiteSpace(fingerprint.ProductInstanceId) || string.IsNullOrWhiteSpace(fingerprint.HostnameHash))
            throw new LicensingException("Machine fingerprint needs productInstanceId and hostnameHash.", 400);
    }

    /// <summary>
    /// A leading label for each kind keeps the three ids apart for one fingerprint. Instance and
    /// machine ids also mix in the subscription id, so one machine gets a different id for each
    /// subscription, while the install id stays the same across them.
    /// </summary>
    internal static string DeriveHubInstanceId(MachineFingerprintDto fingerprint, Guid idSubscription) =>
        "hub-" + Hash("hub-instance", StableFields(fingerprint), idSubscription.ToString("D"));

    internal static string DeriveHubInstallId(MachineFingerprintDto fingerprint) =>
        "install-" + Hash("hub-install", StableFields(fingerprint));

    internal static string DeriveMachineId(MachineFingerprintDto fingerprint, Guid idSubscription) =>
        "machine-" + Hash("client-machine", StableFields(fingerprint), idSubscription.ToString("D"));

    internal static string HashHubCredential(string hubCredential) => Hash("hub-credential", hubCredential);

    internal static string HashGrantSecret(string grantSecret) => Hash("attach-grant", grantSecret);

    /// <summary>
    /// The hostname hash is trimmed and lower-cased, so 'AB12 ' and 'ab12' agree; the instance id
    /// is trimmed but keeps its case.
    /// </summary>
    private static string StableFields(MachineFingerprintDto fingerprint) =>
        fingerprint.ProductInstanceId.Trim() + "|" + fingerprint.HostnameHash.Trim().ToLowerInvariant();

    /// <summary>
    /// Parts are joined with newlines, so ('attach-grant', s) hashes 'attach-grant', a newline,
    /// then s.
    /// </summary>
    private static string Hash(params string[] parts) => MachineFingerprintBuilder.Sha256Hex(string.Join("\n", parts));
}

/// <summary>Writes licensing audit rows with the request's correlation id and client IP.</summary>
internal static class LicensingAuditHelper
{
    /// <summary>
    /// Details are serialized with web defaults; an explicit clientIp overrides the request
    /// context's.
    /// </summary>
    internal static void LogSuccess(DBAccess db, string operation, Guid idSubscription, Guid? idHubBinding = null,
        Guid? idEndpoint = null, Guid? idUser = null, object? details = null, string? clientIp = null) =>
        Write(db, operation, "success", null, idSubscription, idHubBinding, idEndpoint, idUser,
            details is null ? null : JsonSerializer.Serialize(details, JsonSerializerOptions.Web), clientIp);

    /// <summary>
    /// The reason goes both into the Reason column and into the detail JSON as a reason property;
    /// no endpoint id or explicit IP is passed.
    /// </summary>
    internal static void LogDenied(DBAccess db, string operation, string reason, Guid idSubscription,
        Guid? idHubBinding = null, Guid? idUser = null) =>
        Write(db, operation, "denied", reason, idSubscription, idHubBinding, null, idUser,
            JsonSerializer.Serialize(new { reason }, JsonSerializerOptions.Web), null);

    private static void Write(DBAccess db, string operation, string outcome, string? reason, Guid idSubscription,
        Guid? idHubBinding, Guid? idEndpoint, Guid? idUser, string? detailJson, string? clientIp)
    {
        // A pinned test clock also fixes CreatedAt here.
        db.LicensingAudit.Add(new LicensingAuditEntry
        {
            Id = Guid.NewGuid(),
            IdSubscription = idSubscription,
            Operation = operation,
            Outcome = outcome,
            Reason = reason,
            IdHubBinding = idHubBinding,
            IdEndpoint = idEndpoint,
            IdUser = idUser,
            CorrelationId = LicensingRequestContext.CorrelationId,
            ClientIpAddress = clientIp ?? LicensingRequestContext.ClientIp,
            DetailJson = detailJson,
            CreatedAt = LicensingTokenClock.UtcNow,
        });
    }
}
