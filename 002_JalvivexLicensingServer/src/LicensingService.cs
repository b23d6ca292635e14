/*
 * Runs the licensing operations around subscriptions: entitlement and portfolio views, binding a
 * hub machine to a subscription, confirming, transferring and releasing that binding, attaching
 * client devices, and managing the attach grants that let clients join. The public methods work on
 * the shared LicensingProgram.DBAccess, and most write paths follow one sequence: open a
 * transaction, call AcquireSubscriptionAdvisoryLock for the subscription, re-check state, write,
 * audit, then commit. A bind issues two plaintext secrets, a hub credential and a license attach
 * token, and stores only their hashes. The hub later presents the credential to confirm or release
 * its binding, and clients present a grant secret to attach and receive a machine token. License
 * assertions are HMAC-signed summaries of a subscription that hubs send back for checking.
 */
using Jalvivex.Licensing.ClientSDK;
using Jalvivex.Licensing.Server.Host;
using DBMS;
using Models;
using Utils;

namespace Jalvivex.Licensing.Server;

/// <summary>
/// Hub binding and client attach bounded context.
/// </summary>
public static class LicensingService
{
    /// <summary>
    /// Shared by the bind and transfer quota denials and by BuildEntitlement's DenialReason, so a
    /// denial predicted by ListEntitlements has the same text as the 409 a bind attempt would
    /// return.
    /// </summary>
    private const string HubQuotaFullDenial = "Hub quota full";

    /// <summary>Maximum bindings per <see cref="ConfirmHubBindingBatch"/> call.</summary>
    public const int MaxConfirmHubBindingBatchSize = 50;

    /// <summary>Subscriptions ending within this window are shown as ExpiringSoon in the portfolio API.</summary>
    private const int ExpiringSoonDays = 30;

    /// <summary>
    /// Returns one entitlement per subscription the user can access that belongs to the product
    /// named by productSlug. The optional hub fingerprint only changes CanBind and DenialReason, by
    /// letting an already bound machine count as an allowed rebind.
    /// </summary>
    public static IReadOnlyList<LicenseEntitlementResponse> ListEntitlements(
        Guid userId,
        string productSlug,
        MachineFingerprintDto? hubFingerprint = null)
    {
        var db = LicensingProgram.DBAccess;
        var product = db.Product.FindBySlug(productSlug);
        // An unknown slug gives an empty list rather than a 404, so callers cannot tell a missing
        // product apart from a product the user has no subscriptions to.
        if (product is null)
            return Array.Empty<LicenseEntitlementResponse>();

        var results = new List<LicenseEntitlementResponse>();
        // Each access row triggers one subscription read. Rows whose subscription is gone or
        // belongs to another product are skipped silently.
        foreach (var access in db.UserAccess.ListByUser(userId))
        {
            var subscription = db.Subscription.Get(access.IdSubscription);
            if (subscription is null || subscription.IdProduct != product.Id)
                continue;

            // BuildEntitlement runs several further queries per subscription, and it throws if a
            // supplied fingerprint fails validation, which aborts the whole list.
            results.Add(BuildEntitlement(db, subscription, product, hubFingerprint));
        }

        return results;
    }

    /// <summary>
    /// Binds a hub machine to a subscription. If that machine already holds an active binding, the
    /// call goes to ReconcileHubBinding and rotates its secrets. Otherwise it creates a new binding
    /// under the hub quota and returns the plaintext hub credential and attach token. These
    /// plaintext values exist only in this response; the database receives hashes.
    /// </summary>
    public static BindLicenseResponse BindSubscription(Guid userId, BindLicenseRequest request, string? boundIpAddress = null)
    {
        var db = LicensingProgram.DBAccess;
        // Access is checked before the subscription is loaded, so a caller without access gets a
        // 403 before any 404 for the subscription.
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        // Ensures the request's product slug matches the subscription's product, so a binding
        // cannot be made through the wrong product's endpoint. Validity is then checked, so
        // suspended or expired subscriptions get a 403.
        LicensingCatalogue.EnsureProductSlugMatches(db, subscription, request.ProductSlug);
        EnsureSubscriptionValid(subscription);
        var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);

        // The fingerprint is validated before anything is derived from it. The instance id depends
        // on both the fingerprint and the subscription id, while the install id is derived from
        // the fingerprint alone, so it cannot vary by subscription.
        LicensingFingerprint.ValidateFingerprint(request.HubFingerprint);
        var hubInstanceId = LicensingFingerprint.DeriveHubInstanceId(request.HubFingerprint, request.IdSubscription);
        var hubInstallId = LicensingFingerprint.DeriveHubInstallId(request.HubFingerprint);

        // This first lookup happens outside any transaction. A hit makes the bind idempotent: a
        // machine binding again reuses its slot, with new secrets, instead of consuming quota.
        var existingHub = db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, request.IdSubscription);
        if (existingHub is not null)
            return ReconcileHubBinding(db, userId, existingHub, subscription, boundIpAddress, hubInstallId);

        // The secrets, hash, expiry and new binding id are prepared before the transaction, so the
        // time spent holding the lock covers only database work.
        var hubLicenses = EffectiveHubLicenses(subscription);
        var hubSecret = GenerateOpaqueSecret("HUB");
        var hubHash = LicensingFingerprint.HashHubCredential(hubSecret);
        var grantToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);
        var idHubBinding = Guid.NewGuid();

        // The transaction plus the subscription lock serialise this bind against other binds,
        // transfers, releases and attaches on the same subscription that take the same lock.
        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);

            // Re-checks after the lock because another bind of the same machine may have committed
            // since the lookup above. In that case this path reports 409 instead of reconciling.
            if (db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, request.IdSubscription) is not null)
            {
                LicensingAuditHelper.LogDenied(db, "hub.bind", "already_bound", request.IdSubscription, null, userId);
                throw new LicensingException("Hub is already bound to this subscription.", 409);
            }

            // TryAddUnderHubQuota both checks the quota and inserts. For example, with hubLicenses
            // 2 and two active hubs it returns false and nothing is inserted. The "v1" argument is
            // passed as is.
            if (!db.HubBinding.TryAddUnderHubQuota(
                    idHubBinding,
                    request.IdSubscription,
                    hubInstanceId,
                    userId,
                    hubHash,
                    hubLicenses,
                    "v1",
                    boundIpAddress,
                    hubInstallId))
            {
                LicensingAuditHelper.LogDenied(db, "hub.bind", "hub_quota_full", request.IdSubscription, null, userId);
                throw new LicensingException(HubQuotaFullDenial, 409);
            }

            // Follows the same revoke-then-add sequence as rotation and reconcile, which leaves at
            // most one active subscription-scope grant for the binding.
            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(idHubBinding);
            // A subscription-scope grant with no MaxUses (null) and no label. It lasts until
            // ResolveGrantExpiry's date, so any number of clients may attach with it until it
            // expires or is revoked.
            db.ClientAttachGrant.Add(
                idHubBinding,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(grantToken),
                grantExpiresAt,
                null,
                userId,
                null,
                "opaque");

            // The bound IP and install id go into the audit detail JSON. ResolveAuditClientIp
            // later reads boundIpAddress back from there when the audit row has no IP column
            // value.
            LicensingAuditHelper.LogSuccess(
                db,
                "hub.bind",
                request.IdSubscription,
                idHubBinding,
                null,
                userId,
                new { boundIpAddress, hubInstallId });
            tx.Commit();
        }

        // Counts are read after the commit and outside the lock, so they include this new binding
        // but may also reflect concurrent changes.
        var attachedClients = db.Endpoint.CountActiveClientsBySubscription(request.IdSubscription);
        var activeHubs = db.HubBinding.CountActiveBySubscription(request.IdSubscription);
        var assertion = BuildLicenseAssertion(subscription);

        return new BindLicenseResponse
        {
            IdSubscription = request.IdSubscription,
            HubInstanceId = hubInstanceId,
            HubInstallId = hubInstallId,
            LicenseAttachToken = grantToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubSecret,
            LicenseAssertion = assertion,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClients,
            HubLicenses = hubLicenses,
            ActiveHubCount = activeHubs,
        };
    }

    /// <summary>
    /// Confirms hub binding using credential + assertion (no user Auth).
    /// </summary>
    public static ConfirmHubBindingResponse ConfirmHubBinding(ConfirmHubBindingRequest request)
    {
        // Input checks run before any database access and return 400s. A null request itself
        // throws ArgumentNullException, not a LicensingException, so the batch wrapper relies on
        // its own null-item check.
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (request.IdSubscription == Guid.Empty)
            throw new LicensingException("idSubscription is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubInstanceId))
            throw new LicensingException("hubInstanceId is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubCredential))
            throw new LicensingException("hubCredential is required.", 400);
        if (request.LicenseAssertion is null)
            throw new LicensingException("licenseAssertion is required.", 400);

        var db = LicensingProgram.DBAccess;
        // The instance id is trimmed before lookup. Stored instance ids are assumed to be
        // untrimmed-free, because BindSubscription stores the derived value.
        var normalizedHubInstanceId = request.HubInstanceId.Trim();
        // Only an active binding for this exact instance and subscription pair is accepted. A
        // released binding is treated as not found (404).
        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(normalizedHubInstanceId, request.IdSubscription);
        if (binding is null)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.confirm",
                "binding_not_found",
                request.IdSubscription,
                null,
                null);
            throw new LicensingException("Active hub binding not found.", 404);
        }
        // The plaintext credential is hashed the same way BindSubscription and ReconcileHubBinding
        // hashed the secret they issued. VerifyHubCredential then compares against the stored hash
        // for this binding only.
        var credentialHash = LicensingFingerprint.HashHubCredential(request.HubCredential);

        if (!db.HubBinding.VerifyHubCredential(binding.Id, credentialHash))
        {
            LicensingAuditHelper.LogDenied(db, "hub.confirm", "invalid_hub_credential", request.IdSubscription, binding.Id, null);
            throw new LicensingException("Hub credential is invalid.", 401);
        }

        var subscription = db.Subscription.Get(request.IdSubscription);
        if (subscription is null)
        {
            LicensingAuditHelper.LogDenied(db, "hub.confirm", "subscription_not_found", request.IdSubscription, binding.Id, null);
            throw new LicensingException("Subscription not found.", 404);
        }

        // Failures from subscription validity (403) and from assertion checks (422) are audited
        // with the exception message as the reason, then rethrown unchanged with their status
        // codes.
        LicenseAssertionDto effectiveAssertion;
        try
        {
            EnsureSubscriptionValid(subscription);
            // May return a newly signed assertion instead of the one sent, when the subscription's
            // product has changed since the assertion was issued.
            effectiveAssertion = VerifyOrRefreshLicenseAssertion(request.LicenseAssertion, subscription);
        }
        catch (LicensingException ex)
        {
            LicensingAuditHelper.LogDenied(db, "hub.confirm", ex.Message, request.IdSubscription, binding.Id);
            throw;
        }

        LicensingAuditHelper.LogSuccess(
            db,
            "hub.confirm",
            request.IdSubscription,
            binding.Id);

        var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
        // The product's hub policy decides whether the response carries online timing values only
        // or also a signed offline envelope.
        var revalidationPolicy = ResolveHubRevalidationPolicy(db, subscription.IdProduct);

        HubOfflineLicenseEnvelopeDto? offlineEnvelope = null;
        // The envelope is built only in OfflineSignedLicense mode. It wraps the effective
        // assertion, so a refreshed assertion is what gets signed.
        if (revalidationPolicy.RevalidationMode == HubLicenseRevalidationMode.OfflineSignedLicense)
        {
            offlineEnvelope = CreateSignedOfflineEnvelope(product, revalidationPolicy.TimingPolicy!, effectiveAssertion);
        }

        return new ConfirmHubBindingResponse
        {
            Succeeded = true,
            IdProduct = product.Id,
            ProductSlug = product.Slug,
            RevalidationMode = revalidationPolicy.RevalidationMode,
            TimingPolicy = revalidationPolicy.TimingPolicy,
            OfflineEnvelope = offlineEnvelope,
            LicenseAssertion = effectiveAssertion,
        };
    }

    /// <summary>
    /// Confirms each item independently through ConfirmHubBinding, in input order, and returns
    /// exactly one result per item. For example, three items whose second has a bad credential give
    /// success, a 401 error, then success. Only LicensingException is turned into a per-item error;
    /// any other exception aborts the whole batch.
    /// </summary>
    public static ConfirmHubBindingBatchResponse ConfirmHubBindingBatch(ConfirmHubBindingBatchRequest request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (request.Items is null || request.Items.Count == 0)
            throw new LicensingException("At least one binding is required.", 400);
        if (request.Items.Count > MaxConfirmHubBindingBatchSize)
            throw new LicensingException(
                $"At most {MaxConfirmHubBindingBatchSize} bindings per batch.",
                400);

        var results = new List<ConfirmHubBindingBatchItemResponse>(request.Items.Count);
        foreach (var item in request.Items)
        {
            // A null item gets a 400 result without an IdSubscription, keeping result positions
            // aligned with the request.
            if (item is null)
            {
                results.Add(new ConfirmHubBindingBatchItemResponse
                {
                    Succeeded = false,
                    Error = new ConfirmHubBindingBatchItemErrorDto
                    {
                        StatusCode = 400,
                        Message = "Binding item is required.",
                    },
                });
                continue;
            }

            try
            {
                var payload = ConfirmHubBinding(item);
                results.Add(new ConfirmHubBindingBatchItemResponse
                {
                    IdSubscription = item.IdSubscription,
                    Succeeded = true,
                    Payload = payload,
                });
            }
            catch (LicensingException ex)
            {
                results.Add(new ConfirmHubBindingBatchItemResponse
                {
                    IdSubscription = item.IdSubscription,
                    Succeeded = false,
                    Error = new ConfirmHubBindingBatchItemErrorDto
                    {
                        StatusCode = ex.StatusCode,
                        Message = ex.Message,
                    },
                });
            }
        }

        return new ConfirmHubBindingBatchResponse { Items = results };
    }

    /// <summary>
    /// Carries the mode together with its timing. For OfflineSignedLicense,
    /// ResolveHubRevalidationPolicy sets TimingPolicy to null.
    /// </summary>
    private sealed record HubRevalidationPolicy(
        HubLicenseRevalidationMode RevalidationMode,
        HubLicenseTimingPolicyDto? TimingPolicy);

    /// <summary>
    /// With no stored policy, the product uses online validation with OnlineDefault timing. Offline
    /// mode returns no timing. Otherwise each timing field falls back to its default only when it
    /// is null: a policy with only ValidationTtlMinutes set keeps that value and takes the other
    /// three from OnlineDefault.
    /// </summary>
    private static HubRevalidationPolicy ResolveHubRevalidationPolicy(DBAccess db, Guid idProduct)
    {
        var policy = db.ProductHubLicensePolicy.FindByIdProduct(idProduct);
        if (policy is null)
        {
            var defaults = HubLicenseTimingDefaults.OnlineDefault();
            return new HubRevalidationPolicy(HubLicenseRevalidationMode.OnlineSignedValidation, defaults);
        }

        if (policy.RevalidationMode == HubLicenseRevalidationMode.OfflineSignedLicense)
        {
            return new HubRevalidationPolicy(HubLicenseRevalidationMode.OfflineSignedLicense, null);
        }

        var defaultsOnline = HubLicenseTimingDefaults.OnlineDefault();
        var timing = new HubLicenseTimingPolicyDto
        {
            ValidationTtlMinutes = policy.ValidationTtlMinutes ?? defaultsOnline.ValidationTtlMinutes,
            RefreshSkewMinutes = policy.RefreshSkewMinutes ?? defaultsOnline.RefreshSkewMinutes,
            GracePeriodMinutes = policy.GracePeriodMinutes ?? defaultsOnline.GracePeriodMinutes,
            ReminderIntervalMinutes = policy.ReminderIntervalMinutes ?? defaultsOnline.ReminderIntervalMinutes,
        };

        return new HubRevalidationPolicy(policy.RevalidationMode, timing);
    }

    /// <summary>
    /// Builds the offline envelope with an empty signature, then signs a payload made of all of its
    /// fields except the signature with ECDSA P-384 and SHA-384. A verifier must rebuild the same
    /// field set to check SignatureBase64.
    /// </summary>
    private static HubOfflineLicenseEnvelopeDto CreateSignedOfflineEnvelope(
        Product product,
        HubLicenseTimingPolicyDto timingPolicy,
        LicenseAssertionDto licenseAssertion)
    {
        var envelope = new HubOfflineLicenseEnvelopeDto
        {
            KeyId = "test-2026-05",
            IdProduct = product.Id,
            ProductSlug = product.Slug,
            RevalidationMode = HubLicenseRevalidationMode.OfflineSignedLicense,
            TimingPolicy = timingPolicy,
            LicenseAssertion = licenseAssertion,
            IssuedAtUtc = DateTime.UtcNow,
            SignatureAlgorithm = "ECDSA_P384_SHA384",
            SignatureBase64 = string.Empty,
        };

        // The signed payload lists the envelope fields in this order and leaves SignatureBase64
        // out, since the signature is computed over these fields. Adding an envelope field here
        // changes what verifiers must reconstruct.
        var payload = new
        {
            envelope.KeyId,
            envelope.IdProduct,
            envelope.ProductSlug,
            envelope.RevalidationMode,
            envelope.TimingPolicy,
            envelope.LicenseAssertion,
            envelope.IssuedAtUtc,
            envelope.SignatureAlgorithm,
        };
        // Serialised with CanonicalJson.Options and passed through CanonicalizeUtf8, so the bytes
        // signed come from that canonical form rather than from default serializer output.
        var payloadJson = System.Text.Json.JsonSerializer.Serialize(payload, CanonicalJson.Options);
        var payloadBytes = CanonicalJson.CanonicalizeUtf8(payloadJson);
        // The key is created per call and disposed by the using declaration when the method
        // returns.
        using var signingKey = LicensorTestSigningKey.CreatePrivateKey();
        envelope.SignatureBase64 = ECDSA.SignP384Sha384RawBase64(signingKey, payloadBytes);
        return envelope;
    }

    /// <summary>
    /// Releases a binding on behalf of a user with access to the subscription. The user id is
    /// passed to ReleaseBindingCore, where it is recorded as the releaser and in the audit.
    /// </summary>
    public static void ReleaseBinding(Guid userId, ReleaseHubBindingRequest request)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);

        // The transaction is disposed at method exit by the using declaration. The lock is taken
        // before ReleaseBindingCore looks the binding up, so the lookup and release happen under
        // the lock.
        using var tx = ((PostgreSQL)db).BeginTransaction();
        ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);
        ReleaseBindingCore(db, userId, request);
        tx.Commit();
    }

    /// <summary>
    /// Releases a hub binding without user Auth, using stable <c>hubInstanceId</c> and stored hub credential.
    /// </summary>
    public static void ReleaseHubBindingAsHub(ReleaseHubBindingAsHubRequest request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (request.IdSubscription == Guid.Empty)
            throw new LicensingException("idSubscription is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubInstanceId))
            throw new LicensingException("hubInstanceId is required.", 400);
        if (string.IsNullOrWhiteSpace(request.HubCredential))
            throw new LicensingException("hubCredential is required.", 400);

        var db = LicensingProgram.DBAccess;
        var hubInstanceId = request.HubInstanceId.Trim();
        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, request.IdSubscription);
        if (binding is null)
        {
            // The denial is audited with only the subscription id, because no binding was found to
            // attach it to.
            LicensingAuditHelper.LogDenied(db, "hub.release", "binding_not_found", request.IdSubscription);
            throw new LicensingException("Active hub binding not found.", 404);
        }

        var credentialHash = LicensingFingerprint.HashHubCredential(request.HubCredential);
        if (!db.HubBinding.VerifyHubCredential(binding.Id, credentialHash))
        {
            LicensingAuditHelper.LogDenied(
                db,
                "hub.release",
                "invalid_hub_credential",
                request.IdSubscription,
                binding.Id);
            throw new LicensingException("Hub credential is invalid.", 401);
        }

        using var tx = ((PostgreSQL)db).BeginTransaction();
        ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);
        // A null user id marks the release as hub-initiated. The request is rebuilt with the
        // trimmed instance id so the core lookup matches the one already verified.
        ReleaseBindingCore(
            db,
            null,
            new ReleaseHubBindingRequest
            {
                IdSubscription = request.IdSubscription,
                HubInstanceId = hubInstanceId,
            });
        tx.Commit();
    }

    /// <summary>
    /// Moves a subscription's binding to a new machine in one transaction: it optionally releases
    /// the old binding, then adds the new one under quota with fresh secrets. For example, with
    /// hubLicenses 1 and hub A active, transferring from A frees A's slot before B is added, so B
    /// fits. Without FromHubInstanceId the call behaves like a bind that refuses, rather than
    /// reconciles, an already bound machine.
    /// </summary>
    public static BindLicenseResponse TransferBinding(
        Guid userId,
        TransferHubBindingRequest request,
        string? boundIpAddress = null)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);

        var subscription = db.Subscription.Get(request.IdSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        LicensingCatalogue.EnsureProductSlugMatches(db, subscription, request.ProductSlug);
        EnsureSubscriptionValid(subscription);
        var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);

        LicensingFingerprint.ValidateFingerprint(request.NewHubFingerprint);
        var newHubInstanceId = LicensingFingerprint.DeriveHubInstanceId(
            request.NewHubFingerprint,
            request.IdSubscription);
        var hubInstallId = LicensingFingerprint.DeriveHubInstallId(request.NewHubFingerprint);

        var hubLicenses = EffectiveHubLicenses(subscription);
        var hubSecret = GenerateOpaqueSecret("HUB");
        var hubHash = LicensingFingerprint.HashHubCredential(hubSecret);
        var grantToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);
        var idHubBinding = Guid.NewGuid();

        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);

            // Releasing inside the same transaction means a later failure (already bound, quota
            // full) throws before the commit. If the named old binding is not active,
            // ReleaseBindingCore throws a 404 and no new binding is made.
            if (!string.IsNullOrWhiteSpace(request.FromHubInstanceId))
            {
                ReleaseBindingCore(db, userId, new ReleaseHubBindingRequest
                {
                    IdSubscription = request.IdSubscription,
                    HubInstanceId = request.FromHubInstanceId,
                });
            }

            // Checked after the release, so transferring to a machine that is already bound to
            // this subscription fails with 409 even when the old binding was just released in this
            // transaction.
            if (db.HubBinding.FindActiveByInstanceAndSubscription(newHubInstanceId, request.IdSubscription) is not null)
            {
                LicensingAuditHelper.LogDenied(db, "hub.transfer", "already_bound", request.IdSubscription, null, userId);
                throw new LicensingException("Hub is already bound to this subscription.", 409);
            }

            // The quota count at this point already excludes the binding released above.
            if (!db.HubBinding.TryAddUnderHubQuota(
                    idHubBinding,
                    request.IdSubscription,
                    newHubInstanceId,
                    userId,
                    hubHash,
                    hubLicenses,
                    "v1",
                    boundIpAddress,
                    hubInstallId))
            {
                LicensingAuditHelper.LogDenied(db, "hub.transfer", "hub_quota_full", request.IdSubscription, null, userId);
                throw new LicensingException(HubQuotaFullDenial, 409);
            }

            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(idHubBinding);
            db.ClientAttachGrant.Add(
                idHubBinding,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(grantToken),
                grantExpiresAt,
                null,
                userId,
                null,
                "opaque");

            // The audit detail records the source instance id next to the IP and install id, so
            // the history shows where the binding came from.
            LicensingAuditHelper.LogSuccess(
                db,
                "hub.transfer",
                request.IdSubscription,
                idHubBinding,
                null,
                userId,
                new { fromHubInstanceId = request.FromHubInstanceId, boundIpAddress, hubInstallId });
            tx.Commit();
        }

        var attachedClients = db.Endpoint.CountActiveClientsBySubscription(request.IdSubscription);
        var activeHubs = db.HubBinding.CountActiveBySubscription(request.IdSubscription);

        return new BindLicenseResponse
        {
            IdSubscription = request.IdSubscription,
            HubInstanceId = newHubInstanceId,
            HubInstallId = hubInstallId,
            LicenseAttachToken = grantToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubSecret,
            LicenseAssertion = BuildLicenseAssertion(subscription),
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClients,
            HubLicenses = hubLicenses,
            ActiveHubCount = activeHubs,
        };
    }

    /// <summary>
    /// Reports quota usage for one subscription plus its active bindings and released history.
    /// RemainingHubSlots is clamped at zero: hubLicenses 2 with 3 active bindings gives 0, not -1.
    /// </summary>
    public static HubBindingsResponse ListBindings(Guid userId, Guid idSubscription)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        var subscription = db.Subscription.Get(idSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        var hubLicenses = EffectiveHubLicenses(subscription);
        var activeBindings = db.HubBinding.ListBySubscription(idSubscription, activeOnly: true);
        // History is every binding with a ReleasedAt value, read with a second query over all
        // bindings rather than by subtracting the active list.
        var history = db.HubBinding.ListBySubscription(idSubscription, activeOnly: false)
            .Where(b => b.ReleasedAt.HasValue)
            .ToList();

        return new HubBindingsResponse
        {
            HubLicenses = hubLicenses,
            ActiveHubCount = activeBindings.Count,
            RemainingHubSlots = Math.Max(0, hubLicenses - activeBindings.Count),
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = db.Endpoint.CountActiveClientsBySubscription(idSubscription),
            ActiveBindings = activeBindings.Select(b => new HubBindingListItemResponse
            {
                IdHubBinding = b.Id,
                HubInstanceId = b.HubInstanceId,
                HubInstallId = b.HubInstallId,
                BoundAt = b.BoundAt,
                BoundIpAddress = b.BoundIpAddress,
                ClientsOnHub = db.Endpoint.CountActiveClientsByHubBinding(b.Id),
            }).ToList(),
            History = history.Select(b => new HubBindingListItemResponse
            {
                IdHubBinding = b.Id,
                HubInstanceId = b.HubInstanceId,
                HubInstallId = b.HubInstallId,
                BoundAt = b.BoundAt,
                BoundIpAddress = b.BoundIpAddress,
                ReleasedAt = b.ReleasedAt,
                ClientsOnHub = 0,
            }).ToList(),
        };
    }

    /// <summary>
    /// Attaches a client device to a hub binding and returns a machine token. The grant comes from
    /// the first non-blank credential in this order: licenseAttachToken, registrationKey,
    /// attachToken, then idSubscription with a signed-in user. The hub, subscription and grant are
    /// then checked, and the endpoint is added under the subscription lock after the seat, quota
    /// and grant-use checks.
    /// </summary>
    public static AttachClientResponse AttachClient(AttachClientRequest request, Guid? userId, string? clientIp)
    {
        // Rate limiting runs before any other work, so malformed or failing attempts also count
        // toward the per-IP limit.
        EnforceAttachRateLimit(clientIp);
        var db = LicensingProgram.DBAccess;
        // Fingerprint validation also precedes the grant lookup, so a bad fingerprint fails with
        // whatever ValidateFingerprint throws, whichever credential was supplied.
        LicensingFingerprint.ValidateFingerprint(request.Fingerprint);

        ClientAttachGrant grant;
        Guid idSubscription;
        Guid idHubBinding;

        if (!string.IsNullOrWhiteSpace(request.LicenseAttachToken))
        {
            // All three token fields go through the same ResolveGrant hash lookup, so any grant
            // kind is accepted in any of them. The fields differ only in precedence.
            grant = ResolveGrant(db, request.LicenseAttachToken!);
            idSubscription = grant.IdSubscription;
            idHubBinding = grant.IdHubBinding;
        }
        else if (!string.IsNullOrWhiteSpace(request.RegistrationKey))
        {
            grant = ResolveGrant(db, request.RegistrationKey!);
            idSubscription = grant.IdSubscription;
            idHubBinding = grant.IdHubBinding;
        }
        else if (!string.IsNullOrWhiteSpace(request.AttachToken))
        {
            grant = ResolveGrant(db, request.AttachToken!);
            idSubscription = grant.IdSubscription;
            idHubBinding = grant.IdHubBinding;
        }
        else if (request.IdSubscription is not null && userId is not null)
        {
            // The user path requires subscription access, then picks activeBindings[0]. With
            // several active hubs, the client is attached to whichever binding ListBySubscription
            // returns first.
            EnsureUserAccess(db, userId.Value, request.IdSubscription.Value);
            idSubscription = request.IdSubscription.Value;
            var activeBindings = db.HubBinding.ListBySubscription(idSubscription, activeOnly: true);
            if (activeBindings.Count == 0)
                throw new LicensingException("No active hub binding for subscription.", 409);
            idHubBinding = activeBindings[0].Id;
            // The user path still needs the binding's active subscription-scope grant, so grant
            // checks apply the same way to every path.
            grant = db.ClientAttachGrant.FindActiveSubscriptionGrantByHubBinding(idHubBinding)
                    ?? throw new LicensingException("No active attach grant for subscription.", 409);
        }
        else
        {
            throw new LicensingException(
                "Provide licenseAttachToken, registrationKey, attachToken, or idSubscription with user Auth.",
                400);
        }

        // The binding named by the grant must still be active. A grant that outlived its binding,
        // for example after a release, fails here with 409.
        var activeHub = db.HubBinding.GetActive(idHubBinding);
        if (activeHub is null)
        {
            LicensingAuditHelper.LogDenied(db, "client.attach", "hub_not_active", idSubscription, idHubBinding);
            throw new LicensingException("Hub binding is not active.", 409);
        }

        var subscription = db.Subscription.Get(idSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        try
        {
            EnsureSubscriptionValid(subscription);
        }
        catch (LicensingException)
        {
            LicensingAuditHelper.LogDenied(
                db,
                "client.attach",
                "subscription_invalid",
                idSubscription,
                idHubBinding);
            throw;
        }

        // The machine id is derived from the fingerprint and the subscription id, so it can differ
        // from the id the same device has on another subscription.
        var machineId = LicensingFingerprint.DeriveMachineId(request.Fingerprint, idSubscription);
        try
        {
            // isNewClient is computed from a lookup outside the lock, and this check only gives an
            // early error. The counted use is taken inside the transaction by
            // TryIncrementUseCount.
            ValidateGrantForUse(grant, db.Endpoint.FindActiveByMachineId(machineId) is null);
        }
        catch (LicensingException ex)
        {
            LicensingAuditHelper.LogDenied(db, "client.attach", ex.Message, idSubscription, idHubBinding);
            throw;
        }

        // Every attach makes a new 64-character signature. It is passed to AddClient and returned
        // once; RefreshMachineSession later compares the caller's token with endpoint.Signature.
        var machineSignature = PasswordGenerator.GenerateRandomPassword(64);
        var endpointId = Guid.Empty;

        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(idSubscription);
            // Re-read under the lock, because the device may have attached concurrently since the
            // pre-check.
            var existing = db.Endpoint.FindActiveByMachineId(machineId);
            if (existing is not null && existing.IdSubscription != idSubscription)
            {
                LicensingAuditHelper.LogDenied(db, "client.attach", "machine_on_other_subscription", idSubscription, idHubBinding);
                throw new LicensingException("Device is already registered on another subscription.", 409);
            }

            var deviceLicenses = subscription.SubscriptionLicense.DeviceLicenses;
            var currentClients = db.Endpoint.CountActiveClientsBySubscription(idSubscription);
            var isNewClient = existing is null;

            var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
            // Only new devices are refused for products without client seats. A device already
            // attached can re-attach.
            if (isNewClient && !product.UsesClientSeats)
            {
                LicensingAuditHelper.LogDenied(
                    db,
                    "client.attach",
                    "client_seats_not_applicable",
                    idSubscription,
                    idHubBinding);
                throw new LicensingException(
                    "This product type does not use client seat licensing.",
                    409);
            }

            // A DeviceLicenses value of 0 or less means no cap. For example, with 5 licenses and 5
            // active clients, a sixth new device gets 409 while any of the five can re-attach.
            if (isNewClient && deviceLicenses > 0 && currentClients >= deviceLicenses)
            {
                LicensingAuditHelper.LogDenied(db, "client.attach", "device_quota_full", idSubscription, idHubBinding);
                throw new LicensingException("Device license quota is full for this subscription.", 409);
            }

            // Only client-scope grants, such as registration keys with MaxUses 1, consume a use,
            // and only for a new device. A failed increment means another attach used the last
            // one.
            if (isNewClient && grant.GrantScope == "client")
            {
                if (!db.ClientAttachGrant.TryIncrementUseCount(grant.Id))
                {
                    LicensingAuditHelper.LogDenied(db, "client.attach", "grant_exhausted", idSubscription, idHubBinding);
                    throw new LicensingException("Attach grant is exhausted.", 409);
                }
            }

            // AddClient is called for new and returning devices alike, with the fresh signature,
            // under the binding taken from the grant.
            endpointId = db.Endpoint.AddClient(
                idSubscription,
                machineId,
                machineSignature,
                idHubBinding,
                "client",
                "v1");
            // The client IP is passed as the audit's IP column, so ResolveAuditClientIp shows it
            // directly.
            LicensingAuditHelper.LogSuccess(
                db,
                "client.attach",
                idSubscription,
                idHubBinding,
                endpointId,
                null,
                null,
                clientIp);
            tx.Commit();
        }

        // The expiry is computed once in Unix seconds, and both the token and ExpiresAt come from
        // that one value, so they agree to the second.
        var expiresUnix = LicensingTokenClock.ToUnixSeconds(
            LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.MachineTokenMinutes));

        return new AttachClientResponse
        {
            IdEndpoint = endpointId,
            MachineId = machineId,
            MachineToken = LicensingSessionApi.CreateMachineTokenPublic(endpointId, machineId, expiresUnix),
            MachineSignature = machineSignature,
            ExpiresAt = LicensingTokenClock.FromUnixSeconds(expiresUnix),
            LicenseAssertion = BuildLicenseAssertion(subscription),
        };
    }

    /// <summary>
    /// Reports status without failing on an invalid subscription; validity comes back in
    /// SubscriptionValid. RefreshBy is half the machine token lifetime, using integer division: 60
    /// minutes gives 30, and 45 gives 22.
    /// </summary>
    public static LicenseStatusResponse GetLicenseStatus(Guid endpointId)
    {
        var db = LicensingProgram.DBAccess;
        var endpoint = db.Endpoint.Get(endpointId)
                       ?? throw new LicensingException("Endpoint not found.", 404);
        var subscription = db.Subscription.Get(endpoint.IdSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        var valid = IsSubscriptionValid(subscription);
        var expiresUnix = LicensingTokenClock.ToUnixSeconds(
            LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.MachineTokenMinutes));
        return new LicenseStatusResponse
        {
            SubscriptionValid = valid,
            IdSubscription = subscription.Id,
            LicenseAssertion = BuildLicenseAssertion(subscription),
            TokenExpiresAt = LicensingTokenClock.FromUnixSeconds(expiresUnix),
            RefreshBy = LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.MachineTokenMinutes / 2),
        };
    }

    public static void DetachClient(Guid endpointId, Guid? userId)
    {
        var db = LicensingProgram.DBAccess;
        var endpoint = db.Endpoint.Get(endpointId)
                       ?? throw new LicensingException("Endpoint not found.", 404);
        // A null userId skips the access check entirely, so callers passing null must have
        // authorised the endpoint by other means.
        if (userId is not null)
            EnsureUserAccess(db, userId.Value, endpoint.IdSubscription);
        // Delete returning false, for example when the endpoint was removed concurrently, is
        // reported as 404. This path takes no transaction or subscription lock.
        if (!db.Endpoint.Delete(endpointId))
            throw new LicensingException("Endpoint not found.", 404);
        LicensingAuditHelper.LogSuccess(
            db,
            "client.detach",
            endpoint.IdSubscription,
            endpoint.IdHubBinding,
            endpointId,
            userId);
    }

    /// <summary>
    /// Lists a subscription's client endpoints with details of their hub. Bindings are loaded with
    /// activeOnly false, so endpoints that still point at a released binding keep their hub
    /// details. Endpoints with no binding, or with an unknown one, get null hub fields.
    /// </summary>
    public static IReadOnlyList<ClientEndpointListItemResponse> ListClients(Guid userId, Guid idSubscription)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        var bindings = db.HubBinding
            .ListBySubscription(idSubscription, activeOnly: false)
            .ToDictionary(b => b.Id);

        return db.Endpoint.ListClientsBySubscription(idSubscription)
            .Select(e =>
            {
                HubBinding? binding = e.IdHubBinding is { } hubId && bindings.TryGetValue(hubId, out var b)
                    ? b
                    : null;
                return new ClientEndpointListItemResponse
                {
                    IdEndpoint = e.Id,
                    MachineId = e.MachineId,
                    CreatedAt = e.CreatedAt,
                    IdHubBinding = e.IdHubBinding,
                    HubInstanceId = binding?.HubInstanceId,
                    HubInstallId = binding?.HubInstallId,
                    HubBoundIpAddress = binding?.BoundIpAddress,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Builds one portfolio item per accessible subscription and a summary. A license counts as in
    /// use if it has any active hub or attached client. For example, four licenses of which one has
    /// a hub and one has only clients give InUse 2 and Available 2.
    /// </summary>
    public static LicensingPortfolioResponse ListPortfolio(Guid userId)
    {
        var db = LicensingProgram.DBAccess;
        var items = new List<LicensingPortfolioItemResponse>();
        foreach (var access in db.UserAccess.ListByUser(userId))
        {
            var subscription = db.Subscription.Get(access.IdSubscription);
            if (subscription is null)
                continue;
            items.Add(BuildPortfolioItem(db, subscription));
        }

        // Both counts are taken from the built items, so they follow the same status and count
        // rules as the list itself.
        var inUse = items.Count(l => l.ActiveHubCount > 0 || l.AttachedClientCount > 0);
        var expiringSoon = items.Count(l => l.Status == "ExpiringSoon");

        return new LicensingPortfolioResponse
        {
            Summary = new LicensingPortfolioSummaryResponse
            {
                TotalLicenses = items.Count,
                InUseCount = inUse,
                AvailableCount = Math.Max(0, items.Count - inUse),
                ExpiringSoonCount = expiringSoon,
            },
            Licenses = items.OrderBy(l => l.DisplayName).ToList(),
        };
    }

    /// <summary>
    /// Flattens every active binding across the user's subscriptions. LastSyncAt is filled from
    /// BoundAt and Status is always "Connected", since no sync time is read here. Sorting uses the
    /// install id, falling back to the instance id when the install id is null.
    /// </summary>
    public static IReadOnlyList<LicensingHubPortfolioItemResponse> ListHubsPortfolio(Guid userId)
    {
        var db = LicensingProgram.DBAccess;
        var hubs = new List<LicensingHubPortfolioItemResponse>();
        foreach (var access in db.UserAccess.ListByUser(userId))
        {
            var subscription = db.Subscription.Get(access.IdSubscription);
            if (subscription is null)
                continue;
            var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
            var licenseDisplayName = LicensingCatalogue.ResolveDisplayName(subscription);
            foreach (var binding in db.HubBinding.ListBySubscription(subscription.Id, activeOnly: true))
            {
                hubs.Add(new LicensingHubPortfolioItemResponse
                {
                    IdHubBinding = binding.Id,
                    HubInstanceId = binding.HubInstanceId,
                    HubInstallId = binding.HubInstallId,
                    IdSubscription = subscription.Id,
                    LicenseDisplayName = licenseDisplayName,
                    IdProduct = product.Id,
                    ProductSlug = product.Slug,
                    ProductLabel = product.Name,
                    ClientsOnHub = db.Endpoint.CountActiveClientsByHubBinding(binding.Id),
                    BoundAt = binding.BoundAt,
                    BoundIpAddress = binding.BoundIpAddress,
                    LastSyncAt = binding.BoundAt,
                    Status = "Connected",
                });
            }
        }

        return hubs.OrderBy(h => h.HubInstallId ?? h.HubInstanceId).ThenBy(h => h.LicenseDisplayName)
            .ToList();
    }

    /// <summary>
    /// Builds client rows per subscription through ListClients, which repeats the access check and
    /// its binding query for each subscription. AttachedAt and LastSyncAt both come from the
    /// endpoint's CreatedAt. Results are sorted by MachineId.
    /// </summary>
    public static IReadOnlyList<LicensingClientPortfolioItemResponse> ListClientsPortfolio(Guid userId)
    {
        var db = LicensingProgram.DBAccess;
        var clients = new List<LicensingClientPortfolioItemResponse>();
        foreach (var access in db.UserAccess.ListByUser(userId))
        {
            var subscription = db.Subscription.Get(access.IdSubscription);
            if (subscription is null)
                continue;
            var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
            var licenseDisplayName = LicensingCatalogue.ResolveDisplayName(subscription);
            foreach (var ep in ListClients(userId, subscription.Id))
            {
                clients.Add(new LicensingClientPortfolioItemResponse
                {
                    IdEndpoint = ep.IdEndpoint,
                    MachineId = ep.MachineId,
                    IdSubscription = subscription.Id,
                    LicenseDisplayName = licenseDisplayName,
                    IdProduct = product.Id,
                    ProductSlug = product.Slug,
                    ProductLabel = product.Name,
                    HubInstanceId = ep.HubInstanceId,
                    HubInstallId = ep.HubInstallId,
                    HubBoundIpAddress = ep.HubBoundIpAddress,
                    AttachedAt = ep.CreatedAt,
                    LastSyncAt = ep.CreatedAt,
                    Status = "Connected",
                });
            }
        }

        return clients.OrderBy(c => c.MachineId).ToList();
    }

    /// <summary>
    /// Returns up to limit audit entries for one subscription, with user emails, IPs and readable
    /// details filled in. The limit must be 1 to 200 inclusive: 0 or 201 gives a 400.
    /// </summary>
    public static LicensingAuditListResponse ListAudit(Guid userId, Guid idSubscription, int limit = 50)
    {
        if (limit <= 0 || limit > 200)
            throw new LicensingException("limit must be between 1 and 200.", 400);

        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        var subscription = db.Subscription.Get(idSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        var auditProduct = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
        var userEmailById = new Dictionary<Guid, string>();

        // Caches labels for the duration of this call so repeated users cost one query each. A
        // user that is missing or has no email falls back to the id in "D" form, and that fallback
        // is cached too.
        string ResolveUserLabel(Guid id)
        {
            if (userEmailById.TryGetValue(id, out var cached))
                return cached;
            var user = db.User.Get(id);
            var label = user?.Email ?? id.ToString("D");
            userEmailById[id] = label;
            return label;
        }

        var items = db.LicensingAudit.ListBySubscription(idSubscription, limit)
            .Select(a =>
            {
                var item = new LicensingAuditItemResponse
                {
                    Id = a.Id,
                    Operation = a.Operation,
                    IdHubBinding = a.IdHubBinding,
                    IdEndpoint = a.IdEndpoint,
                    IdUser = a.IdUser,
                };
                item.UserEmail = a.IdUser is { } idUser ? ResolveUserLabel(idUser) : null;
                item.CorrelationId = a.CorrelationId;
                item.ClientIpAddress = ResolveAuditClientIp(a);
                item.DetailJson = a.DetailJson;
                item.CreatedAt = a.CreatedAt;
                item.EventLabel = FormatAuditEventLabel(a.Operation);
                item.Details = FormatAuditDetails(a, subscription, auditProduct);
                return item;
            })
            .ToList();

        return new LicensingAuditListResponse
        {
            Items = items,
        };
    }

    /// <summary>
    /// Derives one portfolio row. License dates override subscription dates: ValidUntil is the
    /// license end or else the subscription end, and NextRenewal is set to that same date.
    /// ValidFrom falls back to the subscription start when the license start is the default value.
    /// UserLicenses of 0 or less is reported as null.
    /// </summary>
    private static LicensingPortfolioItemResponse BuildPortfolioItem(DBAccess db, Subscription subscription)
    {
        var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
        var customFields = db.ProductCustomLicenseField.ListByProduct(product.Id);
        var hubLicenses = EffectiveHubLicenses(subscription);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(subscription.Id);
        var attachedClientCount = db.Endpoint.CountActiveClientsBySubscription(subscription.Id);
        var license = subscription.SubscriptionLicense;
        var validUntil = license.EndDate ?? subscription.EndDate;
        var nextRenewal = validUntil;

        var item = new LicensingPortfolioItemResponse
        {
            IdSubscription = subscription.Id,
            DisplayName = LicensingCatalogue.ResolveDisplayName(subscription),
            IdProduct = product.Id,
            ProductSlug = product.Slug,
            ProductLabel = product.Name,
            LicenseLevel = license.LicenseLevel,
            Status = ResolvePortfolioStatus(subscription),
            ValidFrom = license.StartDate != default ? license.StartDate : subscription.StartDate,
            ValidUntil = validUntil,
            NextRenewal = nextRenewal,
            AutoRenewal = subscription.AutoRenewal,
            HubLicenses = hubLicenses,
            ActiveHubCount = activeHubCount,
            DeviceLicenses = license.DeviceLicenses,
            AttachedClientCount = attachedClientCount,
            UserLicenses = license.UserLicenses > 0 ? license.UserLicenses : null,
            CustomLicenseFields = customFields
                .Select(ProductCustomLicenseFieldResponse.FromEntity)
                .ToList(),
        };

        item.SubscriptionLicense = SubscriptionResponse.FromEntity(subscription, product).SubscriptionLicense;
        return item;
    }

    /// <summary>
    /// Checks in a fixed order: suspended, then past end date, then any other invalidity, then
    /// ending within ExpiringSoonDays, then Active. A subscription that has not started yet fails
    /// IsSubscriptionValid and is also reported as "Expired".
    /// </summary>
    private static string ResolvePortfolioStatus(Subscription subscription)
    {
        if (subscription.SuspensionStatus != SuspensionStatus.NotSuspended)
            return "Suspended";

        var now = LicensingTokenClock.UtcNow;
        // Uses the license end date when present and otherwise the subscription end date. With a
        // license ending in 10 days and a subscription ending in 100, the license date decides.
        if ((subscription.SubscriptionLicense.EndDate ?? subscription.EndDate) is { } end && end < now)
            return "Expired";

        if (!IsSubscriptionValid(subscription))
            return "Expired";

        if ((subscription.SubscriptionLicense.EndDate ?? subscription.EndDate) is { } endDate &&
            endDate <= now.AddDays(ExpiringSoonDays))
        {
            return "ExpiringSoon";
        }

        return "Active";
    }

    /// <summary>
    /// Turns an operation name into a label by replacing dots with spaces, for example
    /// "hub.bind.reconcile" becomes "hub bind reconcile".
    /// </summary>
    private static string FormatAuditEventLabel(string operation) =>
        operation.Replace(".", " ", StringComparison.Ordinal);

    /// <summary>
    /// Prefers the audit row's own IP column and falls back to an IP stored in the detail JSON,
    /// which is where bind and transfer audits keep boundIpAddress.
    /// </summary>
    private static string? ResolveAuditClientIp(LicensingAuditEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.ClientIpAddress))
            return entry.ClientIpAddress;

        return TryParseIpFromAuditDetailJson(entry.DetailJson);
    }

    /// <summary>
    /// Checks boundIpAddress before clientIpAddress, and only string values count. Blank input or
    /// JSON that does not parse gives null.
    /// </summary>
    private static string? TryParseIpFromAuditDetailJson(string? detailJson)
    {
        if (string.IsNullOrWhiteSpace(detailJson))
            return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(detailJson);
            if (doc.RootElement.TryGetProperty("boundIpAddress", out var bound) &&
                bound.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return bound.GetString();
            }

            if (doc.RootElement.TryGetProperty("clientIpAddress", out var clientIp) &&
                clientIp.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return clientIp.GetString();
            }
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Builds a readable summary from the detail JSON by joining each top-level property as "name:
    /// value" with "; ", skipping the IP keys that ResolveAuditClientIp surfaces separately. For
    /// example, {"scope":"client","label":"Lab"} becomes "scope: client; label: Lab". Empty
    /// details, or details that held only IP keys, fall back to the product name and subscription
    /// id. Unparsable JSON is returned as is.
    /// </summary>
    private static string FormatAuditDetails(
        LicensingAuditEntry entry,
        Subscription subscription,
        Product product)
    {
        if (string.IsNullOrWhiteSpace(entry.DetailJson))
            return $"{product.Name} {subscription.Id}";

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(entry.DetailJson);
            var parts = new List<string>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name is "boundIpAddress" or "clientIpAddress")
                    continue;

                parts.Add($"{prop.Name}: {prop.Value}");
            }

            return parts.Count > 0 ? string.Join("; ", parts) : $"{product.Name} {subscription.Id}";
        }
        catch (System.Text.Json.JsonException)
        {
            return entry.DetailJson;
        }
    }

    /// <summary>
    /// Lists every attach grant of the subscription, including revoked and expired ones.
    /// HubInstanceId is empty when the grant's binding is not found. IsActive considers only
    /// revocation and expiry, so a used-up registration key can still show as active.
    /// </summary>
    public static IReadOnlyList<ClientAttachGrantListItemResponse> ListAttachGrants(Guid userId, Guid idSubscription)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, idSubscription);
        var bindings = db.HubBinding
            .ListBySubscription(idSubscription, activeOnly: false)
            .ToDictionary(b => b.Id, b => b.HubInstanceId);

        var now = LicensingTokenClock.UtcNow;
        return db.ClientAttachGrant.ListBySubscription(idSubscription)
            .Select(g => new ClientAttachGrantListItemResponse
            {
                GrantId = g.Id,
                IdHubBinding = g.IdHubBinding,
                HubInstanceId = bindings.TryGetValue(g.IdHubBinding, out var hub) ? hub : string.Empty,
                GrantScope = g.GrantScope,
                Label = g.Label,
                MaxUses = g.MaxUses,
                UseCount = g.UseCount,
                ExpiresAt = g.ExpiresAt,
                RevokedAt = g.RevokedAt,
                IsActive = g.RevokedAt is null && g.ExpiresAt > now,
            })
            .ToList();
    }

    /// <summary>
    /// Replaces the binding's subscription-scope attach token. Revoking and adding happen in one
    /// locked transaction, so the old token stops resolving as the new one starts. The binding
    /// lookup happens before the lock, and the instance id is used as given.
    /// </summary>
    public static RotateLicenseAttachTokenResponse RotateLicenseAttachToken(Guid userId, RotateLicenseAttachTokenRequest request)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);
        var subscription = db.Subscription.Get(request.IdSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        EnsureSubscriptionValid(subscription);

        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(request.HubInstanceId, request.IdSubscription)
                      ?? throw new LicensingException("Active hub binding not found.", 404);

        var grantToken = GenerateOpaqueSecret("LAT");
        var expiresAt = ResolveGrantExpiry(subscription);

        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);
            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
            db.ClientAttachGrant.Add(
                binding.Id,
                request.IdSubscription,
                "subscription",
                LicensingFingerprint.HashGrantSecret(grantToken),
                expiresAt,
                null,
                userId,
                null,
                "opaque");
            LicensingAuditHelper.LogSuccess(db, "grant.rotate", request.IdSubscription, binding.Id, null, userId);
            tx.Commit();
        }

        return new RotateLicenseAttachTokenResponse
        {
            IdSubscription = request.IdSubscription,
            HubInstanceId = request.HubInstanceId,
            LicenseAttachToken = grantToken,
            LicenseAttachTokenExpiresAt = expiresAt,
        };
    }

    /// <summary>
    /// Creates a single-use, client-scope registration key for one hub binding, with the caller's
    /// label. Unlike rotation, it revokes nothing, so several registration keys can be active at
    /// once next to the subscription token. It expires together with the subscription per
    /// ResolveGrantExpiry.
    /// </summary>
    public static CreateClientRegistrationKeyResponse CreateClientRegistrationKey(
        Guid userId,
        CreateClientRegistrationKeyRequest request)
    {
        var db = LicensingProgram.DBAccess;
        EnsureUserAccess(db, userId, request.IdSubscription);
        var subscription = db.Subscription.Get(request.IdSubscription)
                           ?? throw new LicensingException("Subscription not found.", 404);
        EnsureSubscriptionValid(subscription);

        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(request.HubInstanceId, request.IdSubscription)
                      ?? throw new LicensingException("Active hub binding not found.", 404);

        var secret = GenerateOpaqueSecret("REG");
        var expiresAt = ResolveGrantExpiry(subscription);
        Guid grantId;

        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(request.IdSubscription);
            grantId = db.ClientAttachGrant.Add(
                binding.Id,
                request.IdSubscription,
                "client",
                LicensingFingerprint.HashGrantSecret(secret),
                expiresAt,
                1,
                userId,
                request.Label,
                "opaque");
            LicensingAuditHelper.LogSuccess(
                db,
                "grant.create",
                request.IdSubscription,
                binding.Id,
                null,
                userId,
                new { scope = "client", label = request.Label });
            tx.Commit();
        }

        return new CreateClientRegistrationKeyResponse
        {
            GrantId = grantId,
            RegistrationKey = secret,
            ExpiresAt = expiresAt,
        };
    }

    /// <summary>
    /// The grant is loaded before the access check because the subscription to check comes from the
    /// grant. A false result from Revoke is reported as "already revoked" (409). No transaction or
    /// lock is used.
    /// </summary>
    public static void RevokeAttachGrant(Guid userId, Guid grantId)
    {
        var db = LicensingProgram.DBAccess;
        var grant = db.ClientAttachGrant.Get(grantId)
                    ?? throw new LicensingException("Attach grant not found.", 404);
        EnsureUserAccess(db, userId, grant.IdSubscription);
        if (!db.ClientAttachGrant.Revoke(grantId))
            throw new LicensingException("Attach grant is already revoked.", 409);
        LicensingAuditHelper.LogSuccess(db, "grant.revoke", grant.IdSubscription, grant.IdHubBinding, null, userId);
    }

    /// <summary>
    /// Renews a machine token for a registered device. The caller proves identity with the machine
    /// id and the signature issued at attach, compared in fixed time. A missing token is compared
    /// as an empty string. The stored signature is returned unchanged, not rotated, and an invalid
    /// or missing subscription gives 403.
    /// </summary>
    public static LoginMachineResponse RefreshMachineSession(LoginMachineRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.MachineId))
            throw new LicensingException("machineId is required.", 400);

        var db = LicensingProgram.DBAccess;
        var endpoint = db.Endpoint.FindActiveByMachineId(request.MachineId)
                       ?? throw new LicensingException("Machine not registered.", 401);
        var providedSignature = string.IsNullOrWhiteSpace(request.Token) ? string.Empty : request.Token!;
        if (!FixedTimeEqualsUtf8(endpoint.Signature, providedSignature))
            throw new LicensingException("Invalid machine signature.", 401);

        var subscription = db.Subscription.Get(endpoint.IdSubscription);
        if (subscription is null || !IsSubscriptionValid(subscription))
            throw new LicensingException("Subscription is not valid.", 403);

        var expiresUnix = LicensingTokenClock.ToUnixSeconds(
            LicensingTokenClock.UtcNow.AddMinutes(LicensingTokenClock.MachineTokenMinutes));
        return new LoginMachineResponse
        {
            Success = true,
            Signature = endpoint.Signature,
            MachineToken = LicensingSessionApi.CreateMachineTokenPublic(endpoint.Id, endpoint.MachineId, expiresUnix),
            ExpiresAt = LicensingTokenClock.FromUnixSeconds(expiresUnix),
        };
    }

    /// <summary>
    /// Callers must already hold the transaction and the subscription lock; all three callers do.
    /// The order is: revoke the binding's subscription-scope grant so no new clients can attach,
    /// soft-delete its clients, then mark the binding released. Only the subscription-scope revoke
    /// is called here.
    /// </summary>
    private static void ReleaseBindingCore(DBAccess db, Guid? userId, ReleaseHubBindingRequest request)
    {
        var binding = db.HubBinding.FindActiveByInstanceAndSubscription(request.HubInstanceId, request.IdSubscription)
                      ?? throw new LicensingException("Active hub binding not found.", 404);

        db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
        db.Endpoint.SoftDeleteClientsByHubBinding(binding.Id);
        // Release returning false gives a 409 after the grant revoke and client deletes have run
        // in the same transaction, which the caller then leaves without committing.
        if (!db.HubBinding.Release(binding.Id, userId))
            throw new LicensingException("Failed to release hub binding.", 409);

        LicensingAuditHelper.LogSuccess(
            db,
            "hub.release",
            request.IdSubscription,
            binding.Id,
            null,
            userId);
    }

    /// <summary>
    /// Secrets are stored only as hashes, so lookup hashes the plaintext first. Unknown, expired or
    /// revoked grants all get the same 401, so the response does not reveal which case applied.
    /// </summary>
    private static ClientAttachGrant ResolveGrant(DBAccess db, string plaintext)
    {
        var hash = LicensingFingerprint.HashGrantSecret(plaintext);
        return db.ClientAttachGrant.FindActiveByHash(hash)
               ?? throw new LicensingException("Invalid or expired attach grant.", 401);
    }

    /// <summary>
    /// Checks the grant again after lookup: it must not be revoked, must not be expired at this
    /// moment, and a client-scope grant must have uses left for a new client.
    /// </summary>
    private static void ValidateGrantForUse(ClientAttachGrant grant, bool isNewClient)
    {
        // The comparison uses <=, so a grant whose expiry equals the current instant is already
        // rejected.
        if (grant.RevokedAt is not null || grant.ExpiresAt <= LicensingTokenClock.UtcNow)
            throw new LicensingException("Attach grant is revoked or expired.", 401);
        // Only client-scope grants count uses, and only a new client uses one, so a device already
        // attached re-attaches with its used key. Subscription-scope grants can be used any number
        // of times until they expire or are revoked.
        if (isNewClient && grant.GrantScope == "client" &&
            grant.MaxUses.HasValue &&
            grant.UseCount >= grant.MaxUses.Value)
        {
            throw new LicensingException("Attach grant is exhausted.", 409);
        }
    }

    /// <summary>
    /// Handles a rebind by a machine already bound. It replaces the hub credential hash so the
    /// previous credential stops verifying, updates IP and install id only when new values are
    /// supplied, and rotates the subscription attach token. No quota check is made, since the
    /// binding already occupies its slot.
    /// </summary>
    private static BindLicenseResponse ReconcileHubBinding(
        DBAccess db,
        Guid userId,
        HubBinding binding,
        Subscription subscription,
        string? boundIpAddress = null,
        string? hubInstallId = null)
    {
        var hubSecret = GenerateOpaqueSecret("HUB");
        var hubHash = LicensingFingerprint.HashHubCredential(hubSecret);
        var grantToken = GenerateOpaqueSecret("LAT");
        var grantExpiresAt = ResolveGrantExpiry(subscription);

        using (var tx = ((PostgreSQL)db).BeginTransaction())
        {
            ((PostgreSQL)db).AcquireSubscriptionAdvisoryLock(subscription.Id);

            // A false result means the binding stopped being active between the caller's lookup
            // and this lock, for example because it was released concurrently.
            if (!db.HubBinding.UpdateHubCredentialHash(binding.Id, hubHash))
            {
                LicensingAuditHelper.LogDenied(db, "hub.bind.reconcile", "binding_not_active", subscription.Id, binding.Id, userId);
                throw new LicensingException("Active hub binding not found.", 404);
            }

            if (!string.IsNullOrWhiteSpace(boundIpAddress))
                db.HubBinding.UpdateBoundIpAddress(binding.Id, boundIpAddress);
            if (!string.IsNullOrWhiteSpace(hubInstallId))
                db.HubBinding.UpdateHubInstallId(binding.Id, hubInstallId);

            db.ClientAttachGrant.RevokeActiveSubscriptionGrantByHubBinding(binding.Id);
            db.ClientAttachGrant.Add(
                binding.Id,
                subscription.Id,
                "subscription",
                LicensingFingerprint.HashGrantSecret(grantToken),
                grantExpiresAt,
                null,
                userId,
                null,
                "opaque");

            LicensingAuditHelper.LogSuccess(
                db,
                "hub.bind.reconcile",
                subscription.Id,
                binding.Id,
                null,
                userId,
                new { boundIpAddress, hubInstallId });
            tx.Commit();
        }

        var attachedClients = db.Endpoint.CountActiveClientsBySubscription(subscription.Id);
        var activeHubs = db.HubBinding.CountActiveBySubscription(subscription.Id);
        var assertion = BuildLicenseAssertion(subscription);

        // The response prefers the newly supplied install id over the stored one, matching the
        // update made just above.
        return new BindLicenseResponse
        {
            IdSubscription = subscription.Id,
            HubInstanceId = binding.HubInstanceId,
            HubInstallId = !string.IsNullOrWhiteSpace(hubInstallId) ? hubInstallId : binding.HubInstallId,
            LicenseAttachToken = grantToken,
            LicenseAttachTokenExpiresAt = grantExpiresAt,
            HubCredential = hubSecret,
            LicenseAssertion = assertion,
            DeviceLicenses = subscription.SubscriptionLicense.DeviceLicenses,
            AttachedClientCount = attachedClients,
            HubLicenses = EffectiveHubLicenses(subscription),
            ActiveHubCount = activeHubs,
        };
    }

    /// <summary>
    /// Computes the bind eligibility that BindSubscription would enforce. CanBind needs a valid
    /// subscription and either a free hub slot or an existing active binding for the supplied
    /// machine. For example, hubLicenses 1 with one active hub gives CanBind true only if the
    /// fingerprint maps to that hub; otherwise the denial is HubQuotaFullDenial.
    /// </summary>
    private static LicenseEntitlementResponse BuildEntitlement(
        DBAccess db,
        Subscription subscription,
        Product product,
        MachineFingerprintDto? hubFingerprint = null)
    {
        var customFields = db.ProductCustomLicenseField.ListByProduct(product.Id);
        var hubLicenses = EffectiveHubLicenses(subscription);
        var activeHubCount = db.HubBinding.CountActiveBySubscription(subscription.Id);
        var remainingSlots = Math.Max(0, hubLicenses - activeHubCount);
        var idempotentRebind = false;
        if (hubFingerprint is not null)
        {
            // An invalid fingerprint throws here instead of being reported as a denial.
            LicensingFingerprint.ValidateFingerprint(hubFingerprint);
            var hubInstanceId = LicensingFingerprint.DeriveHubInstanceId(hubFingerprint, subscription.Id);
            idempotentRebind =
                db.HubBinding.FindActiveByInstanceAndSubscription(hubInstanceId, subscription.Id) is not null;
        }

        var canBind = IsSubscriptionValid(subscription) && (remainingSlots > 0 || idempotentRebind);
        string? denialReason = null;
        // Invalidity takes precedence over quota, so a suspended subscription with free slots
        // reports the suspension message.
        if (!IsSubscriptionValid(subscription))
            denialReason = "Subscription is suspended or expired.";
        else if (remainingSlots <= 0 && !idempotentRebind)
            denialReason = HubQuotaFullDenial;

        var license = subscription.SubscriptionLicense;
        return new LicenseEntitlementResponse
        {
            IdSubscription = subscription.Id,
            IdProduct = product.Id,
            ProductSlug = product.Slug,
            ProductName = product.Name,
            CustomLicenseFields = customFields
                .Select(ProductCustomLicenseFieldResponse.FromEntity)
                .ToList(),
            DeviceLicenses = license.DeviceLicenses,
            AttachedClientCount = db.Endpoint.CountActiveClientsBySubscription(subscription.Id),
            HubLicenses = hubLicenses,
            ActiveHubCount = activeHubCount,
            RemainingHubSlots = remainingSlots,
            CanBind = canBind,
            DenialReason = denialReason,
            SubscriptionLicense = SubscriptionResponse.FromEntity(subscription, product).SubscriptionLicense,
        };
    }

    /// <summary>
    /// Strict form of the check: both the subscription and the product must match before the
    /// signature is checked, with 422 on either mismatch.
    /// </summary>
    private static void VerifyLicenseAssertion(LicenseAssertionDto assertion, Subscription subscription)
    {
        if (assertion.IdSubscription != subscription.Id)
            throw new LicensingException("License assertion idSubscription does not match the binding subscription.", 422);
        if (assertion.IdProduct != subscription.IdProduct)
            throw new LicensingException("License assertion idProduct does not match the subscription.", 422);

        VerifyLicenseAssertionSignatureAndValidity(assertion);
    }

    /// <summary>
    /// Verifies assertion integrity and subscription scope. When the assertion's product no longer matches
    /// the subscription, a freshly signed assertion is issued from the subscription.
    /// </summary>
    private static LicenseAssertionDto VerifyOrRefreshLicenseAssertion(
        LicenseAssertionDto assertion,
        Subscription subscription)
    {
        if (assertion.IdSubscription != subscription.Id)
            throw new LicensingException("License assertion idSubscription does not match the binding subscription.", 422);

        // The signature is verified before the product comparison, so only an authentic, in-date
        // assertion can be swapped for a fresh one.
        VerifyLicenseAssertionSignatureAndValidity(assertion);

        if (assertion.IdProduct != subscription.IdProduct)
            return BuildLicenseAssertion(subscription);

        return assertion;
    }

    /// <summary>
    /// Recomputes HMAC-SHA256 with LicenseAssertionKey over the same signing serialisation
    /// BuildLicenseAssertion uses, Base64-encodes it, and compares it in fixed time with the sent
    /// signature. Verification serialises the assertion with its Signature set, while
    /// BuildLicenseAssertion serialises it before setting one, so the two only agree if
    /// SerializeForSigning leaves Signature out.
    /// </summary>
    private static void VerifyLicenseAssertionSignatureAndValidity(LicenseAssertionDto assertion)
    {
        if (string.IsNullOrWhiteSpace(assertion.Signature))
            throw new LicensingException("License assertion signature is missing.", 422);

        var signingPayload = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);
        var expectedSignature = Convert.ToBase64String(
            System.Security.Cryptography.HMACSHA256.HashData(
                LicensingKeyDerivation.LicenseAssertionKey,
                System.Text.Encoding.UTF8.GetBytes(signingPayload)));
        if (!FixedTimeEqualsUtf8(assertion.Signature, expectedSignature))
            throw new LicensingException("License assertion signature is invalid.", 422);

        var now = LicensingTokenClock.UtcNow;
        // The validity window is checked only after the signature, so these dates can be trusted.
        // A null ValidUntil means the assertion never expires.
        if (now < assertion.ValidFrom)
            throw new LicensingException("License assertion is not yet valid.", 422);
        if (assertion.ValidUntil.HasValue && now > assertion.ValidUntil.Value)
            throw new LicensingException("License assertion has expired.", 422);
    }

    /// <summary>
    /// Re-reads the product and signs a fresh assertion. ValidFrom is the license start as stored,
    /// even when it is the default value. ValidUntil is the license end, or else the subscription
    /// end, or else null for open-ended.
    /// </summary>
    private static LicenseAssertionDto BuildLicenseAssertion(Subscription subscription)
    {
        var db = LicensingProgram.DBAccess;
        var product = LicensingCatalogue.RequireProduct(db, subscription.IdProduct);
        var entitlements = SubscriptionResponse.FromEntity(subscription, product).SubscriptionLicense;
        var assertion = new LicenseAssertionDto
        {
            IdSubscription = subscription.Id,
            IdProduct = product.Id,
            ProductSlug = product.Slug,
            ValidFrom = subscription.SubscriptionLicense.StartDate,
            ValidUntil = subscription.SubscriptionLicense.EndDate ?? subscription.EndDate,
            Entitlements = entitlements,
        };

        var signingPayload = LicensingAssertionJsonSerializer.SerializeForSigning(assertion);
        assertion.Signature = Convert.ToBase64String(
            System.Security.Cryptography.HMACSHA256.HashData(
                LicensingKeyDerivation.LicenseAssertionKey,
                System.Text.Encoding.UTF8.GetBytes(signingPayload)));
        return assertion;
    }

    /// <summary>
    /// A hub license count of 0 or less means one hub. For example, 0 gives 1 and 3 gives 3.
    /// </summary>
    private static int EffectiveHubLicenses(Subscription subscription) =>
        subscription.SubscriptionLicense.HubLicenses > 0 ? subscription.SubscriptionLicense.HubLicenses : 1;

    /// <summary>
    /// Grants expire with the subscription when its effective end date lies in the future. With no
    /// end date, or one already past, the expiry is ten years from now. For example, an end date
    /// next month gives that date, and a null end gives now plus ten years.
    /// </summary>
    private static DateTime ResolveGrantExpiry(Subscription subscription)
    {
        var endDate = subscription.SubscriptionLicense.EndDate ?? subscription.EndDate;
        return endDate is { } end && end > LicensingTokenClock.UtcNow
            ? end
            : LicensingTokenClock.UtcNow.AddYears(10);
    }

    private static void EnsureSubscriptionValid(Subscription subscription)
    {
        if (!IsSubscriptionValid(subscription))
            throw new LicensingException("Subscription is suspended or expired.", 403);
    }

    /// <summary>
    /// Checks suspension, both start dates and both end dates against one clock reading. End dates
    /// are compared with &lt;, so a subscription ending exactly now is still valid. A license
    /// StartDate left at the default value is ignored.
    /// </summary>
    private static bool IsSubscriptionValid(Subscription subscription)
    {
        if (subscription.SuspensionStatus != SuspensionStatus.NotSuspended)
            return false;
        var now = LicensingTokenClock.UtcNow;
        if (subscription.StartDate > now)
            return false;
        if (subscription.EndDate is { } subEnd && subEnd < now)
            return false;
        var license = subscription.SubscriptionLicense;
        if (license.StartDate != default && license.StartDate > now)
            return false;
        if (license.EndDate is { } licEnd && licEnd < now)
            return false;
        return true;
    }

    /// <summary>
    /// Any access row is enough; the returned access level is discarded. An
    /// InvalidOperationException from GetAccessLevel is read as no access and becomes a 403, while
    /// any other exception propagates unchanged.
    /// </summary>
    private static void EnsureUserAccess(DBAccess db, Guid userId, Guid idSubscription)
    {
        try
        {
            db.UserAccess.GetAccessLevel(userId, idSubscription);
        }
        catch (InvalidOperationException)
        {
            throw new LicensingException("User does not have access to this subscription.", 403);
        }
    }

    /// <summary>
    /// 24 random bytes encode to exactly 32 Base64 characters with no padding, made URL-safe by the
    /// character swaps. The result is the prefix, a dash and 32 characters, for example 36
    /// characters for "HUB".
    /// </summary>
    private static string GenerateOpaqueSecret(string prefix)
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
        var encoded = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{prefix}-{encoded}";
    }

    /// <summary>
    /// Compares UTF-8 bytes in fixed time. On a length mismatch it still runs a comparison over the
    /// caller's bytes before returning false, so timing does not reveal the expected length
    /// directly.
    /// </summary>
    private static bool FixedTimeEqualsUtf8(string expected, string actual)
    {
        byte[] expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
        byte[] actualBytes = System.Text.Encoding.UTF8.GetBytes(actual);
        if (expectedBytes.Length != actualBytes.Length)
        {
            _ = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                actualBytes,
                new byte[actualBytes.Length]);
            return false;
        }

        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// Counts attempts per IP per Unix minute: Unix seconds divided by 60, so every attempt within
    /// one clock minute shares a window. The 31st attempt in a minute gets 429. Blank IPs share the
    /// single "unknown" bucket. Since windows are fixed minutes, attempts on both sides of a
    /// boundary can reach 60 within a few seconds.
    /// </summary>
    private static void EnforceAttachRateLimit(string? clientIp)
    {
        var db = LicensingProgram.DBAccess;
        var normalized = string.IsNullOrWhiteSpace(clientIp) ? "unknown" : clientIp;
        var window = LicensingTokenClock.ToUnixSeconds(LicensingTokenClock.UtcNow) / 60;
        var count = db.LicensingAttachRateLimit.RecordAttemptAndGetCount(normalized, window);
        const int limit = 30;
        if (count > limit)
            throw new LicensingException("Too many attach attempts. Try again later.", 429);
    }
}
