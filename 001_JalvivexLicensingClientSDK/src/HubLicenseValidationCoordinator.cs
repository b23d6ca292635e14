/*
 * Tracks whether each active licensing-hub binding has been confirmed with the licensing server,
 * and rolls the per-binding results up into a status for each product. RevalidateAllAsync and
 * TickAsync both reload the active bindings from the repository and sync them into the shared
 * _bindingStates dictionary before confirming anything. They then call the hub service, as one
 * batch when at least two bindings are pending and one call per binding otherwise or when the
 * batch endpoint answers 404. A successful confirm marks the binding Valid and stores the timing
 * policy the hub returned. A failure either denies the binding at once or opens a grace window
 * that turns into Denied once the grace period has passed. The status and query methods only read
 * that in-memory state and never contact the hub.
 */
using System.Collections.Concurrent;
using Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Jalvivex.Licensing.ClientSDK;

public sealed class HubLicenseValidationCoordinator : IHubLicenseValidationCoordinator
{
    /// <summary>
    /// The batch endpoint is tried only when at least this many bindings need confirming. For
    /// example, three pending bindings go out as one batch request, while a single pending binding
    /// goes straight to the per-binding confirm.
    /// </summary>
    private const int BatchConfirmMinCount = 2;

    /// <summary>
    /// Trimmed copy of the configured product slugs. It decides which products GetStatusSnapshot
    /// reports, including products with no bindings, which come back as NotBound.
    /// </summary>
    private readonly IReadOnlyList<string> _hubProductSlugs;
    private readonly LicensingHubService _hub;
    private readonly ILicensingHubBindingRepository _repository;
    private readonly HubLicenseValidationOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<HubLicenseValidationCoordinator> _logger;
    /// <summary>
    /// Keyed by subscription id. Only SyncBindingsToStates adds or removes entries; the
    /// revalidation, grace and reminder code changes each value in place.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BindingValidationState> _bindingStates = new();

    public HubLicenseValidationCoordinator(
        LicensingHubService hub,
        ILicensingHubBindingRepository repository,
        IOptions<HubLicenseValidationOptions> options,
        ILogger<HubLicenseValidationCoordinator> logger,
        TimeProvider? timeProvider = null)
    {
        _hub = hub;
        _repository = repository;
        // Options are read once here, so every later default for TTL, skew, grace and reminder
        // timing comes from this captured instance.
        _options = options.Value;
        _options.Validate();
        _hubProductSlugs = _options.HubProductSlugs.Select(s => s.Trim()).ToList();
        _logger = logger;
        // Every timestamp in this class comes from _time as UTC, so a substituted TimeProvider
        // controls refresh, grace-expiry and reminder timing.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Grace counts as operational, so services stay available while revalidation keeps failing,
    /// until the grace window runs out and the phase becomes Denied. NotBound and Denied return
    /// false.
    /// </summary>
    public bool IsProductOperational(string productSlug)
    {
        var phase = GetProductStatus(productSlug).Phase;

        return phase is HubLicenseOperationalPhase.Valid or HubLicenseOperationalPhase.Grace;
    }

    public bool IsProductEnabled(string productSlug) => IsProductOperational(productSlug);

    public HubLicenseBindingStatus? GetBindingStatus(Guid idSubscription)
    {
        // Returns null both for an unknown subscription id and for a tracked entry that has no
        // binding attached.
        if (!_bindingStates.TryGetValue(idSubscription, out var state) || state.Binding is null)
        {
            return null;
        }

        return MapBindingStatus(state);
    }

    /// <summary>
    /// Lists every tracked binding, including bindings for products not in the configured slug
    /// list. The order follows dictionary enumeration and is not defined.
    /// </summary>
    public IReadOnlyList<HubLicenseBindingStatus> GetBindingStatusSnapshot()
    {
        return _bindingStates.Values
            .Where(s => s.Binding is not null)
            .Select(MapBindingStatus)
            .ToList();
    }

    /// <summary>
    /// Builds the status from in-memory state only. The product phase is the best phase among its
    /// bindings, and the grace and validity details come from one representative binding in that
    /// phase.
    /// </summary>
    public HubLicenseProductStatus GetProductStatus(string productSlug)
    {
        var utcNow = _time.GetUtcNow().UtcDateTime;
        var statesForProduct = GetBindingStatesForProduct(productSlug);

        // With no bindings for the slug, only the phase, the alert kind and the alert message are
        // filled in; every timing field is left unset.
        if (statesForProduct.Count == 0)
        {
            return new HubLicenseProductStatus
            {
                ProductSlug = productSlug,
                Phase = HubLicenseOperationalPhase.NotBound,
                AlertKind = HubLicenseAlertKind.NotLicensed,
                AlertMessage = BuildAlertMessage(
                    productSlug,
                    HubLicenseAlertKind.NotLicensed,
                    null,
                    null,
                    null,
                    utcNow,
                    statesForProduct)
            };
        }

        var productPhase = DeriveProductPhase(statesForProduct);
        var representative = PickRepresentativeBindingState(statesForProduct, productPhase);
        var validUntil = HubLicenseValidity.ResolveValidUntil(representative?.Binding);
        // Grace ends a full grace period after the representative entered grace. For example, a
        // start at 10:00 with a 60-minute period gives 11:00.
        var graceEnds = representative?.GraceStartedUtc is not null
            ? representative.GraceStartedUtc.Value.Add(GetGracePeriod(representative))
            : (DateTime?)null;
        var alertKind = ResolveAlertKind(productPhase, validUntil, utcNow, statesForProduct);

        // LastValidatedUtc takes the latest validation time across bindings, and NextRefreshDueUtc
        // takes the earliest due time. When no binding has a value, DefaultIfEmpty makes the
        // result DateTime.MinValue.
        return new HubLicenseProductStatus
        {
            ProductSlug = productSlug,
            Phase = productPhase,
            AlertKind = alertKind,
            AlertMessage = BuildAlertMessage(
                productSlug,
                alertKind,
                representative,
                graceEnds,
                validUntil,
                utcNow,
                statesForProduct),
            LastValidatedUtc = statesForProduct
                .Select(s => s.LastValidatedUtc)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .DefaultIfEmpty()
                .Max(),
            GraceStartedUtc = representative?.GraceStartedUtc,
            GraceEndsAtUtc = graceEnds,
            NextRefreshDueUtc = statesForProduct
                .Select(ComputeNextRefreshDue)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .DefaultIfEmpty()
                .Min(),
            ValidUntilUtc = validUntil,
            IdSubscription = representative?.Binding?.IdSubscription
        };
    }

    public IReadOnlyList<HubLicenseProductStatus> GetStatusSnapshot()
    {
        // One status per configured slug, in configured order.
        return _hubProductSlugs.Select(GetProductStatus).ToList();
    }

    /// <summary>
    /// Forces a confirm for every active binding whatever its refresh time, Denied bindings
    /// included. Bindings in OfflineGracePeriod mode are the exception: they are set Valid without
    /// a call.
    /// </summary>
    public async Task RevalidateAllAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await _repository.ListActiveAsync(cancellationToken).ConfigureAwait(false);
        // The sync runs before the empty check, so bindings that left the catalogue are dropped
        // even when the catalogue is now empty.
        SyncBindingsToStates(bindings);

        if (bindings.Count == 0)
        {
            _logger.LogInformation("Hub license revalidation: no active bindings in the catalogue; all products remain not bound.");
            return;
        }

        await RevalidateBindingsAsync(bindings, forceAll: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Periodic pass: it expires grace windows, confirms only the bindings whose refresh is due,
    /// and logs grace reminders.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        var bindings = await _repository.ListActiveAsync(cancellationToken).ConfigureAwait(false);
        SyncBindingsToStates(bindings);

        var utcNow = _time.GetUtcNow().UtcDateTime;

        foreach (var state in _bindingStates.Values)
        {
            if (state.Binding is null)
            {
                continue;
            }

            // Expiry is checked first, so a binding whose grace window has passed becomes Denied
            // and is skipped by the checks below.
            ApplyGraceExpiry(state, utcNow);

            // Denied bindings are not retried here, whatever their failure reason. Only the forced
            // pass in RevalidateAllAsync confirms them again and can bring them back to Valid.
            if (state.Phase == HubLicenseOperationalPhase.Denied
                && state.FailureReasonKind == HubLicenseFailureReasonKind.InvalidBinding)
            {
                continue;
            }

            if (state.Phase == HubLicenseOperationalPhase.Denied)
            {
                continue;
            }

            // A binding in OfflineGracePeriod mode is held Valid on every tick without contacting
            // the hub, and any error or grace data is cleared. That mode is set only from a hub
            // confirm response.
            if (state.RevalidationMode == HubLicenseRevalidationMode.OfflineGracePeriod)
            {
                state.Phase = HubLicenseOperationalPhase.Valid;
                state.GraceStartedUtc = null;
                state.LastError = null;
                state.FailureReasonKind = HubLicenseFailureReasonKind.None;
                continue;
            }

            // After the confirm, expiry is applied again using this tick's timestamp, before the
            // reminder check reads the phase.
            if (IsRefreshDue(state, utcNow))
            {
                await RevalidateBindingAsync(state, cancellationToken).ConfigureAwait(false);
                ApplyGraceExpiry(state, utcNow);
            }

            EmitGraceReminderIfDue(state, utcNow);
        }
    }

    /// <summary>
    /// Only bindings that already have a state entry are considered, so SyncBindingsToStates must
    /// run first. When forceAll is false, bindings whose refresh is not yet due are skipped.
    /// </summary>
    private async Task RevalidateBindingsAsync(
        IReadOnlyList<HubBindingState> bindings,
        bool forceAll,
        CancellationToken cancellationToken)
    {
        var toRevalidate = new List<BindingValidationState>();
        var utcNow = _time.GetUtcNow().UtcDateTime;

        foreach (var binding in bindings)
        {
            if (!_bindingStates.TryGetValue(binding.IdSubscription, out var state))
            {
                continue;
            }

            // The fresh repository record replaces the one held in the state before any confirm
            // reads its credential or assertion.
            state.Binding = binding;
            if (state.RevalidationMode == HubLicenseRevalidationMode.OfflineGracePeriod)
            {
                state.Phase = HubLicenseOperationalPhase.Valid;
                state.LastError = null;
                state.FailureReasonKind = HubLicenseFailureReasonKind.None;
                state.GraceStartedUtc = null;
                continue;
            }

            if (!forceAll && !IsRefreshDue(state, utcNow))
            {
                continue;
            }

            toRevalidate.Add(state);
        }

        if (toRevalidate.Count == 0)
        {
            return;
        }

        // When TryRevalidateBatchAsync returns false, meaning the batch endpoint answered 404, the
        // same bindings are confirmed one at a time below.
        if (toRevalidate.Count >= BatchConfirmMinCount)
        {
            var batchSucceeded = await TryRevalidateBatchAsync(toRevalidate, cancellationToken).ConfigureAwait(false);

            if (batchSucceeded)
            {
                return;
            }
        }

        foreach (var state in toRevalidate)
        {
            await RevalidateBindingAsync(state, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false only when the batch call fails with status 404. Any other exception from the
    /// batch call, or from persisting an assertion, propagates to the caller, where
    /// RevalidateAllAsync or TickAsync passes it on.
    /// </summary>
    private async Task<bool> TryRevalidateBatchAsync(
        IReadOnlyList<BindingValidationState> states,
        CancellationToken cancellationToken)
    {
        // A missing credential or assertion is sent as an empty string or an empty DTO, the same
        // as in the single-binding request.
        var requests = states
            .Where(s => s.Binding is not null)
            .Select(s => new ConfirmHubBindingRequest
            {
                IdSubscription = s.Binding!.IdSubscription,
                HubInstanceId = s.Binding.HubInstanceId,
                HubCredential = s.Binding.HubCredential ?? string.Empty,
                LicenseAssertion = s.Binding.LicenseAssertion ?? new LicenseAssertionDto()
            })
            .ToList();

        // Returning true when there is nothing to send stops the caller from falling back to
        // per-binding calls.
        if (requests.Count == 0)
        {
            return true;
        }

        ConfirmHubBindingBatchResponse batch;

        try
        {
            batch = await _hub.ConfirmHubBindingsBatchAsync(requests, cancellationToken).ConfigureAwait(false);
        }
        catch (LicensingClientException ex) when (ex.StatusCode == 404)
        {
            return false;
        }

        // ToDictionary throws if the response lists the same subscription id twice.
        var bySubscription = batch.Items.ToDictionary(i => i.IdSubscription);

        foreach (var state in states)
        {
            if (state.Binding is null)
            {
                continue;
            }

            // A binding left out of the response is treated as a failure with reason Unknown. It
            // goes through the normal failure path and may start grace.
            if (!bySubscription.TryGetValue(state.Binding.IdSubscription, out var item))
            {
                HandleRevalidationFailure(state, "No result returned for this binding.", HubLicenseFailureReasonKind.Unknown);
                continue;
            }

            if (item.Succeeded && item.Payload is not null)
            {
                await ApplyConfirmSuccessAsync(state, item.Payload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // A failed item without an error object is classed as Unreachable; otherwise its
                // status code decides the reason.
                var reasonKind = item.Error is not null
                    ? ClassifyBatchError(item.Error.StatusCode)
                    : HubLicenseFailureReasonKind.Unreachable;
                var message = item.Error?.Message ?? "Hub binding could not be confirmed.";
                HandleRevalidationFailure(state, message, reasonKind);
            }
        }

        return true;
    }

    /// <summary>
    /// Maps a per-item status code to a failure reason. For example, 503 becomes Unreachable, 422
    /// becomes InvalidBinding, and 403 or 429 become Unknown.
    /// </summary>
    private static HubLicenseFailureReasonKind ClassifyBatchError(int statusCode)
    {
        return statusCode switch
        {
            >= 500 => HubLicenseFailureReasonKind.Unreachable,
            400
            or 401
            or 404
            or 422 => HubLicenseFailureReasonKind.InvalidBinding,
            _ => HubLicenseFailureReasonKind.Unknown
        };
    }

    /// <summary>
    /// Drops states whose subscription is no longer active, which discards their grace and error
    /// history. A newly seen id gets a fresh state with no LastValidatedUtc, so IsRefreshDue treats
    /// it as due at once.
    /// </summary>
    private void SyncBindingsToStates(IReadOnlyList<HubBindingState> bindings)
    {
        var activeIds = bindings.Select(b => b.IdSubscription).ToHashSet();

        // The keys are copied to a list before any entry is removed.
        foreach (var id in _bindingStates.Keys.ToList())
        {
            if (!activeIds.Contains(id))
            {
                _bindingStates.TryRemove(id, out _);
            }
        }

        foreach (var binding in bindings)
        {
            var state = _bindingStates.GetOrAdd(binding.IdSubscription, _ => new BindingValidationState());
            state.Binding = binding;
        }
    }

    /// <summary>
    /// Confirms a single binding and turns every exception into a recorded failure, so one
    /// binding's error does not stop the caller's loop.
    /// </summary>
    private async Task RevalidateBindingAsync(BindingValidationState state, CancellationToken cancellationToken)
    {
        if (state.Binding is null)
        {
            return;
        }

        if (state.RevalidationMode == HubLicenseRevalidationMode.OfflineGracePeriod)
        {
            state.Phase = HubLicenseOperationalPhase.Valid;
            state.LastError = null;
            state.FailureReasonKind = HubLicenseFailureReasonKind.None;
            state.GraceStartedUtc = null;
            return;
        }

        // The earlier phase is kept so that a success is logged only when the binding recovers
        // from Grace or Denied.
        var previousPhase = state.Phase;
        var product = state.Binding.ProductSlug;
        _logger.LogInformation(
            "Hub license revalidation starting for {ProductType} subscription {IdSubscription}.",
            product,
            state.Binding.IdSubscription);

        try
        {
            var confirm = await _hub.ConfirmHubBindingAsync(
                new ConfirmHubBindingRequest
                {
                    IdSubscription = state.Binding.IdSubscription,
                    HubInstanceId = state.Binding.HubInstanceId,
                    HubCredential = state.Binding.HubCredential ?? string.Empty,
                    LicenseAssertion = state.Binding.LicenseAssertion ?? new LicenseAssertionDto()
                },
                cancellationToken).ConfigureAwait(false);

            await ApplyConfirmSuccessAsync(state, confirm, cancellationToken).ConfigureAwait(false);
            if (previousPhase is HubLicenseOperationalPhase.Grace or HubLicenseOperationalPhase.Denied)
            {
                _logger.LogInformation(
                    "Hub license revalidation succeeded for {ProductType} subscription {IdSubscription}.",
                    product,
                    state.Binding.IdSubscription);
            }
        }
        catch (LicensingClientException ex)
        {
            HandleRevalidationFailure(state, ex.Message, HubLicenseFailureClassifier.FromException(ex));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during hub license revalidation for subscription {IdSubscription}.", state.Binding.IdSubscription);
            HandleRevalidationFailure(
                state,
                "The licensing server could not be reached.",
                HubLicenseFailureClassifier.FromUnexpectedError());
        }
    }

    /// <summary>
    /// Stores a returned assertion only when its signature is non-blank, persisting it before any
    /// state field changes; otherwise the stored assertion stays as it was. If the upsert throws,
    /// the state is left unchanged and the exception reaches the caller.
    /// </summary>
    private async Task ApplyConfirmSuccessAsync(
        BindingValidationState state,
        ConfirmHubBindingResponse confirm,
        CancellationToken cancellationToken)
    {
        if (state.Binding is null)
        {
            return;
        }

        if (confirm.LicenseAssertion is not null && !string.IsNullOrWhiteSpace(confirm.LicenseAssertion.Signature))
        {
            state.Binding.LicenseAssertion = confirm.LicenseAssertion;
            await _repository.UpsertAsync(state.Binding, cancellationToken).ConfigureAwait(false);
        }

        // The timing policy from the hub overrides the option defaults for this binding. A null
        // policy sends the timing helpers back to the defaults.
        state.RevalidationMode = confirm.RevalidationMode;
        state.TimingPolicy = confirm.TimingPolicy;
        // The next refresh is due a TTL minus the skew after this time. For example, with a
        // 60-minute TTL, a 5-minute skew and validation at 12:00, it is due at 12:55.
        state.LastValidatedUtc = _time.GetUtcNow().UtcDateTime;
        state.GraceStartedUtc = null;
        state.LastError = null;
        state.FailureReasonKind = HubLicenseFailureReasonKind.None;
        state.Phase = HubLicenseOperationalPhase.Valid;
    }

    /// <summary>
    /// Records the error and its reason, then moves the binding through its failure states:
    /// immediate Denied, start of grace, or continued grace with an expiry check.
    /// </summary>
    private void HandleRevalidationFailure(
        BindingValidationState state,
        string safeError,
        HubLicenseFailureReasonKind reasonKind)
    {
        state.LastError = safeError;
        state.FailureReasonKind = reasonKind;
        var utcNow = _time.GetUtcNow().UtcDateTime;
        var product = state.Binding?.ProductSlug ?? string.Empty;

        // Reasons that HubLicenseFailureClassifier.SkipsGrace accepts deny the binding at once,
        // even from Valid, and clear any grace start.
        if (HubLicenseFailureClassifier.SkipsGrace(reasonKind))
        {
            state.Phase = HubLicenseOperationalPhase.Denied;
            state.GraceStartedUtc = null;
            _logger.LogWarning(
                "Hub license binding is invalid for {ProductType} subscription {IdSubscription}. Reason: {Reason}",
                product,
                state.Binding?.IdSubscription,
                safeError);

            return;
        }

        // An already Denied binding stays Denied without a new log entry; its error and reason
        // were updated above.
        if (state.Phase == HubLicenseOperationalPhase.Denied)
        {
            return;
        }

        // A binding already in grace keeps its original start time, so repeated failures do not
        // extend the window; only expiry is checked.
        if (state.Phase == HubLicenseOperationalPhase.Grace)
        {
            ApplyGraceExpiry(state, utcNow);

            if (state.Phase == HubLicenseOperationalPhase.Denied)
            {
                LogDeniedTransition(state);
            }

            return;
        }

        // The first failure opens the grace window. The reminder time is set to now, so the first
        // reminder comes one reminder interval later.
        if (state.GraceStartedUtc is null)
        {
            state.GraceStartedUtc = utcNow;
            state.LastGraceReminderUtc = utcNow;
            state.Phase = HubLicenseOperationalPhase.Grace;
            var graceEnds = state.GraceStartedUtc.Value.Add(GetGracePeriod(state));
            _logger.LogWarning(
                "Hub license revalidation failed for {ProductType} subscription {IdSubscription}. Grace period ends at {GraceEndsAtUtc:O}. Reason: {Reason}",
                product,
                state.Binding?.IdSubscription,
                graceEnds,
                safeError);

            return;
        }

        // Reached when a grace start is still recorded but the phase is neither Grace nor Denied.
        // The old start is reused, so if that window has already passed the binding goes straight
        // to Denied.
        state.Phase = HubLicenseOperationalPhase.Grace;
        ApplyGraceExpiry(state, utcNow);

        if (state.Phase == HubLicenseOperationalPhase.Denied)
        {
            LogDeniedTransition(state);
        }
    }

    /// <summary>
    /// Acts only on bindings in Grace that have a start time, and the end time itself counts as
    /// expired. For example, with a start at 10:00 and a 24-hour period, a check at 10:00 the next
    /// day sets Denied.
    /// </summary>
    private void ApplyGraceExpiry(BindingValidationState state, DateTime utcNow)
    {
        if (state.Phase != HubLicenseOperationalPhase.Grace || state.GraceStartedUtc is null)
        {
            return;
        }

        var graceEnds = state.GraceStartedUtc.Value.Add(GetGracePeriod(state));
        if (utcNow >= graceEnds)
        {
            state.Phase = HubLicenseOperationalPhase.Denied;
        }
    }

    private void LogDeniedTransition(BindingValidationState state)
    {
        _logger.LogError(
            "Hub license grace period ended for {ProductType} subscription {IdSubscription}. Licensed services are disabled until revalidation succeeds.",
            state.Binding?.ProductSlug,
            state.Binding?.IdSubscription);
    }

    /// <summary>
    /// Logs a reminder at most once per reminder interval. For example, with a 30-minute interval
    /// and the last reminder at 10:00, a tick at 10:29 skips and a tick at 10:30 logs; a missing
    /// last reminder logs at once.
    /// </summary>
    private void EmitGraceReminderIfDue(BindingValidationState state, DateTime utcNow)
    {
        if (state.Phase != HubLicenseOperationalPhase.Grace || state.GraceStartedUtc is null)
        {
            return;
        }

        var lastReminder = state.LastGraceReminderUtc ?? DateTime.MinValue;
        if (utcNow - lastReminder < GetReminderInterval(state))
        {
            return;
        }

        state.LastGraceReminderUtc = utcNow;
        var graceEnds = state.GraceStartedUtc.Value.Add(GetGracePeriod(state));
        _logger.LogWarning(
            "Hub license grace reminder for {ProductType} subscription {IdSubscription}. Grace ends at {GraceEndsAtUtc:O}. {Reason}",
            state.Binding?.ProductSlug,
            state.Binding?.IdSubscription,
            graceEnds,
            state.LastError ?? "Revalidation pending.");
    }

    /// <summary>
    /// A binding never validated is always due. Otherwise it is due from the TTL minus the skew
    /// after the last validation, which makes it due before the TTL runs out.
    /// </summary>
    private bool IsRefreshDue(BindingValidationState state, DateTime utcNow)
    {
        if (state.LastValidatedUtc is null)
        {
            return true;
        }

        var refreshAt = state.LastValidatedUtc.Value
            .Add(GetValidationTtl(state))
            .Subtract(GetRefreshSkew(state));

        return utcNow >= refreshAt;
    }

    /// <summary>
    /// Uses the same formula as IsRefreshDue, but returns null for a binding never validated or in
    /// OfflineGracePeriod mode, since neither has a scheduled refresh.
    /// </summary>
    private DateTime? ComputeNextRefreshDue(BindingValidationState state)
    {
        if (state.Binding is null || state.LastValidatedUtc is null)
        {
            return null;
        }

        if (state.RevalidationMode == HubLicenseRevalidationMode.OfflineGracePeriod)
        {
            return null;
        }

        return state.LastValidatedUtc.Value
            .Add(GetValidationTtl(state))
            .Subtract(GetRefreshSkew(state));
    }

    /// <summary>
    /// Slugs match ordinally and case-sensitively. Configured slugs are trimmed, while binding
    /// slugs are compared as stored.
    /// </summary>
    private List<BindingValidationState> GetBindingStatesForProduct(string productSlug)
    {
        return _bindingStates.Values
            .Where(s => s.Binding is not null
                && string.Equals(s.Binding.ProductSlug, productSlug, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Precedence is Valid, then Grace, then Denied, so one valid binding makes the whole product
    /// Valid. For example, bindings in Denied and Grace give Grace.
    /// </summary>
    private static HubLicenseOperationalPhase DeriveProductPhase(IReadOnlyList<BindingValidationState> bindingStates)
    {
        if (bindingStates.Any(s => s.Phase == HubLicenseOperationalPhase.Valid))
        {
            return HubLicenseOperationalPhase.Valid;
        }

        if (bindingStates.Any(s => s.Phase == HubLicenseOperationalPhase.Grace))
        {
            return HubLicenseOperationalPhase.Grace;
        }

        if (bindingStates.Any(s => s.Phase == HubLicenseOperationalPhase.Denied))
        {
            return HubLicenseOperationalPhase.Denied;
        }

        return HubLicenseOperationalPhase.NotBound;
    }

    /// <summary>
    /// Picks the first binding in the product phase. The fallback to the first entry applies only
    /// when no binding is in that phase, which happens when the derived phase is NotBound.
    /// </summary>
    private static BindingValidationState? PickRepresentativeBindingState(
        IReadOnlyList<BindingValidationState> bindingStates,
        HubLicenseOperationalPhase productPhase)
    {
        if (bindingStates.Count == 0)
        {
            return null;
        }

        return bindingStates.FirstOrDefault(s => s.Phase == productPhase) ?? bindingStates[0];
    }

    /// <summary>
    /// Requires a non-null Binding; both callers filter out states without one first.
    /// </summary>
    private HubLicenseBindingStatus MapBindingStatus(BindingValidationState state)
    {
        var validUntil = HubLicenseValidity.ResolveValidUntil(state.Binding);

        return new HubLicenseBindingStatus
        {
            IdSubscription = state.Binding!.IdSubscription,
            ProductSlug = state.Binding.ProductSlug,
            Phase = state.Phase,
            FailureReasonKind = state.FailureReasonKind,
            LastError = state.LastError,
            LastValidatedUtc = state.LastValidatedUtc,
            GraceStartedUtc = state.GraceStartedUtc,
            GraceEndsAtUtc = state.GraceStartedUtc?.Add(GetGracePeriod(state)),
            NextRefreshDueUtc = ComputeNextRefreshDue(state),
            ValidUntilUtc = validUntil
        };
    }

    /// <summary>
    /// Special case: a product that is Valid overall but has a binding Denied as InvalidBinding
    /// still gets the RevalidationGrace alert. ExpiringSoon is considered only for Valid products.
    /// </summary>
    private static HubLicenseAlertKind ResolveAlertKind(
        HubLicenseOperationalPhase phase,
        DateTime? validUntil,
        DateTime utcNow,
        IReadOnlyList<BindingValidationState> bindingStates)
    {
        if (phase == HubLicenseOperationalPhase.Valid
            && bindingStates.Any(s =>
                s.Phase == HubLicenseOperationalPhase.Denied
                && s.FailureReasonKind == HubLicenseFailureReasonKind.InvalidBinding))
        {
            return HubLicenseAlertKind.RevalidationGrace;
        }

        return phase switch
        {
            HubLicenseOperationalPhase.NotBound => HubLicenseAlertKind.NotLicensed,
            HubLicenseOperationalPhase.Denied => HubLicenseAlertKind.RevalidationDenied,
            HubLicenseOperationalPhase.Grace => HubLicenseAlertKind.RevalidationGrace,
            HubLicenseOperationalPhase.Valid when HubLicenseValidity.IsExpiringSoon(validUntil, utcNow) => HubLicenseAlertKind.ExpiringSoon,
            _ => HubLicenseAlertKind.None
        };
    }

    private string? BuildAlertMessage(
        string productSlug,
        HubLicenseAlertKind alertKind,
        BindingValidationState? representative,
        DateTime? graceEnds,
        DateTime? validUntil,
        DateTime utcNow,
        IReadOnlyList<BindingValidationState> bindingStates)
    {
        var label = ProductLabel(productSlug);
        // Counts a binding as failing when it is Denied, or when it is in Grace with a recorded
        // failure reason.
        var invalidCount = bindingStates.Count(s =>
            s.Phase == HubLicenseOperationalPhase.Denied
            || (s.Phase == HubLicenseOperationalPhase.Grace
                && s.FailureReasonKind != HubLicenseFailureReasonKind.None));

        // A mixed state, where some bindings are valid and others failed, is shown as a count
        // message ahead of the alert kind. For example, "1 of 3 ... license(s)".
        if (bindingStates.Count(s => s.Phase == HubLicenseOperationalPhase.Valid) > 0
            && invalidCount > 0)
        {
            return $"{invalidCount} of {bindingStates.Count} {label} license(s) on this hub could not be revalidated. "
                + "Remove invalid entries from Licensing or release them when appropriate.";
        }

        // The generic grace message is used when the representative has no grace end, as in the
        // InvalidBinding special case where the representative is Valid. The kind None, or
        // ExpiringSoon without a date, gives a null message.
        return alertKind switch
        {
            HubLicenseAlertKind.NotLicensed =>
                $"{label} is not licensed on this install. Activate a license under Administration -> Licensing.",
            HubLicenseAlertKind.RevalidationDenied =>
                $"{label} license could not be revalidated with the licensing server. Services are disabled. Open Licensing to activate or restore access.",
            HubLicenseAlertKind.RevalidationGrace when graceEnds is not null =>
                $"{label} license could not be revalidated with the licensing server. Services remain available until {graceEnds:u} UTC.",
            HubLicenseAlertKind.RevalidationGrace =>
                $"{label} license could not be revalidated with the licensing server. Services remain available for a limited time.",
            HubLicenseAlertKind.ExpiringSoon when validUntil is not null =>
                $"{label} license expires on {validUntil:u} UTC. Renew the subscription before that date.",
            _ => null
        };
    }

    /// <summary>
    /// Known slugs get a display name; any other slug is shown as it stands.
    /// </summary>
    private static string ProductLabel(string productSlug) => productSlug switch
    {
        "controlplane-dns" => "Control Plane DNS",
        "controlplane-certificate" => "ControlPlane Certificate",
        _ => productSlug
    };

    /// <summary>
    /// Each timing helper takes the binding's policy, given in whole minutes, when the hub returned
    /// one, and the option default otherwise. Bindings of the same product can therefore run on
    /// different schedules.
    /// </summary>
    private TimeSpan GetValidationTtl(BindingValidationState state) =>
        state.TimingPolicy is null
            ? _options.ValidationTtl
            : TimeSpan.FromMinutes(state.TimingPolicy.ValidationTtlMinutes);

    private TimeSpan GetRefreshSkew(BindingValidationState state) =>
        state.TimingPolicy is null
            ? _options.RefreshSkew
            : TimeSpan.FromMinutes(state.TimingPolicy.RefreshSkewMinutes);

    /// <summary>
    /// The grace period is looked up at each use, so a binding that gets a new timing policy has
    /// its existing grace window measured against the new length.
    /// </summary>
    private TimeSpan GetGracePeriod(BindingValidationState state) =>
        state.TimingPolicy is null
            ? _options.GracePeriod
            : TimeSpan.FromMinutes(state.TimingPolicy.GracePeriodMinutes);

    private TimeSpan GetReminderInterval(BindingValidationState state) =>
        state.TimingPolicy is null
            ? _options.ReminderInterval
            : TimeSpan.FromMinutes(state.TimingPolicy.ReminderIntervalMinutes);
}
