/*
 * Registers the licensing HTTP routes and turns each request into one call on LicensingService.
 * Routes fall into three groups by caller. User routes authenticate a session through
 * LicensingSessionApi.AuthenticateUser. Hub routes (confirm and release-hub) authenticate no
 * session and pass the parsed body straight to the service. Endpoint routes (status, and detach
 * without a user) use AuthenticateEndpoint. Successful results are wrapped by
 * Serializer.EncapsulateResponse, and bind, confirm and attach results are first passed through
 * LicensingSignedResponses.Sign. Failures become a Response<T> with Success false and BackendError
 * code -1: a LicensingException keeps its own status code and message, and an
 * UnauthorizedAccessException becomes 401.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Models;

namespace Jalvivex.Licensing.Server.Host;

internal static class LicensingEndpoints
{
    /// <summary>
    /// Adds every route to app; the WithName, WithTags and WithSummary calls only attach endpoint
    /// metadata and do not change how a request is handled.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // productSlug is optional and reaches ListEntitlements as null when absent. ExecuteUser
        // authenticates the user and converts licensing and authorization failures, while any
        // other exception leaves the handler.
        app.MapGet("/licensing/entitlements", (HttpContext httpContext, [FromQuery] string? productSlug) =>
            ExecuteUser(httpContext, user =>
            {
                // Returns null unless the hostnameHash query parameter is present, so
                // ListEntitlements receives no fingerprint for a plain listing request.
                var hubFingerprint = TryParseHubFingerprintFromQuery(httpContext);
                var data = LicensingService.ListEntitlements(user.Id, productSlug, hubFingerprint);
                // Every success path in this file passes null as the second argument of
                // EncapsulateResponse.
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicenseEntitlements")
            .WithTags("Licensing")
            .WithSummary("List activatable subscription entitlements; optional hub fingerprint query params enable re-bind when this hub is already bound on AUTH");

        // The user is authenticated before the body is read, so a caller without a session gets
        // 401 even when the body is malformed. Only LicensingException and
        // UnauthorizedAccessException are turned into responses here, and any other exception
        // escapes the handler.
        app.MapPost("/licensing/bindings", async (HttpContext httpContext) =>
        {
            try
            {
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<BindLicenseRequest>(httpContext);
                // The client IP comes from LicensingRequestContext.ResolveClientIp here, whereas
                // the attach routes read Connection.RemoteIpAddress directly.
                var clientIp = LicensingRequestContext.ResolveClientIp(httpContext);
                var data = LicensingService.BindSubscription(user.Id, request, clientIp);
                // Sign wraps the bind result, so the payload type is
                // SignedResponse<BindLicenseResponse>; the error branches below use the same type
                // argument so both outcomes share one envelope shape.
                var response = Serializer.EncapsulateResponse(LicensingSignedResponses.Sign(data), null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                // The type argument only sets the type of the empty error envelope; the HTTP
                // status comes from the exception.
                return LicensingError<SignedResponse<BindLicenseResponse>>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized<SignedResponse<BindLicenseResponse>>();
            }
        })
        .WithName("BindHubLicense")
        .WithTags("Licensing")
        .WithSummary("Bind subscription to hub");

        // Needs no user session: the request body alone is handed to ConfirmHubBinding. The catch
        // clauses run from most specific to least, so licensing errors keep their status, parse
        // errors become 400 and everything else becomes 500.
        app.MapPost("/licensing/bindings/confirm", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<ConfirmHubBindingRequest>(httpContext);
                var data = LicensingService.ConfirmHubBinding(request);
                var response = Serializer.EncapsulateResponse(LicensingSignedResponses.Sign(data), null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<SignedResponse<ConfirmHubBindingResponse>>(ex);
            }
            catch (JsonException ex)
            {
                // The logger is resolved per request. If no ILoggerFactory is registered,
                // GetService yields null and the null-conditional calls skip logging without
                // failing the response.
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogWarning(ex, "ConfirmHubBinding request JSON could not be parsed.");
                // The parser's own message is logged but not returned; the client only sees a
                // fixed text with status 400.
                return LicensingError<SignedResponse<ConfirmHubBindingResponse>>(new LicensingException("Request body is not valid JSON.", 400));
            }
            catch (Exception ex)
            {
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogError(ex, "ConfirmHubBinding failed with an unexpected error.");
                // An unexpected failure is reported as 500 with a generic message, and the
                // exception details stay in the log.
                return LicensingError<SignedResponse<ConfirmHubBindingResponse>>(new LicensingException("The licensing server could not complete hub binding confirmation.", 500));
            }
        })
        .WithName("ConfirmHubBinding")
        .WithTags("Licensing")
        .WithSummary("Confirm hub binding using hubCredential (no user session; hub-only)");

        // Follows the same three-tier error handling as the single confirm route, with messages
        // and log text that name the batch operation.
        app.MapPost("/licensing/bindings/confirm-batch", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<ConfirmHubBindingBatchRequest>(httpContext);
                var data = LicensingService.ConfirmHubBindingBatch(request);
                var response = Serializer.EncapsulateResponse(LicensingSignedResponses.Sign(data), null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<SignedResponse<ConfirmHubBindingBatchResponse>>(ex);
            }
            catch (JsonException ex)
            {
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogWarning(ex, "ConfirmHubBindingBatch request JSON could not be parsed.");
                return LicensingError<SignedResponse<ConfirmHubBindingBatchResponse>>(new LicensingException("Request body is not valid JSON.", 400));
            }
            catch (Exception ex)
            {
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogError(ex, "ConfirmHubBindingBatch failed with an unexpected error.");
                return LicensingError<SignedResponse<ConfirmHubBindingBatchResponse>>(new LicensingException("The licensing server could not complete hub binding batch confirmation.", 500));
            }
        })
        .WithName("ConfirmHubBindingBatch")
        .WithTags("Licensing")
        .WithSummary("Confirm multiple hub bindings in one request (hub-only; per-item success or error)");

        // Hub-only release with no user session. ReleaseHubBindingAsHub returns nothing to use, so
        // success is reported as a plain true payload that is not signed.
        app.MapPost("/licensing/bindings/release-hub", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<ReleaseHubBindingAsHubRequest>(httpContext);
                LicensingService.ReleaseHubBindingAsHub(request);
                var response = Serializer.EncapsulateResponse(true, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<bool>(ex);
            }
            catch (JsonException ex)
            {
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogWarning(ex, "ReleaseHubBindingAsHub request JSON could not be parsed.");
                return LicensingError<bool>(new LicensingException("Request body is not valid JSON.", 400));
            }
            catch (Exception ex)
            {
                var log = httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("LicensingEndpoints");
                log?.LogError(ex, "ReleaseHubBindingAsHub failed with an unexpected error.");
                return LicensingError<bool>(new LicensingException("The licensing server could not release the hub binding.", 500));
            }
        })
        .WithName("ReleaseHubBindingAsHub")
        .WithTags("Licensing")
        .WithSummary("Release hub binding using hubCredential (no user session; frees hub slot)");

        // User-scoped release: the authenticated user's id is passed with the request so the
        // service can tie the release to that user. Success is again a bare true.
        app.MapPost("/licensing/bindings/release", async (HttpContext httpContext) =>
        {
            try
            {
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<ReleaseHubBindingRequest>(httpContext);
                LicensingService.ReleaseBinding(user.Id, request);
                var response = Serializer.EncapsulateResponse(true, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<bool>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized<bool>();
            }
        })
        .WithName("ReleaseHubBinding")
        .WithTags("Licensing")
        .WithSummary("Release an active hub binding and free a hub slot on the subscription");

        // Returns a BindLicenseResponse like bind does, but the result here is not passed through
        // Sign, so clients get an unsigned payload from transfer.
        app.MapPost("/licensing/bindings/transfer", async (HttpContext httpContext) =>
        {
            try
            {
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<TransferHubBindingRequest>(httpContext);
                // Uses the same IP resolution as bind, so transfer and bind record the client
                // address the same way.
                var clientIp = LicensingRequestContext.ResolveClientIp(httpContext);
                var data = LicensingService.TransferBinding(user.Id, request, clientIp);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<BindLicenseResponse>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized<BindLicenseResponse>();
            }
        })
        .WithName("TransferHubBinding")
        .WithTags("Licensing");

        // Lists bindings of one subscription; idSubscription is bound from the query string and
        // checked against the user inside ListBindings.
        app.MapGet("/licensing/bindings", (HttpContext httpContext, [FromQuery] Guid idSubscription) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListBindings(user.Id, idSubscription);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListHubBindings")
            .WithTags("Licensing");

        // Authentication is optional here. TryGetUserId yields null for a caller without a valid
        // session, and AttachClient then receives a null user id and must rely on the grant in the
        // request.
        app.MapPost("/licensing/clients/attach", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<AttachClientRequest>(httpContext);
                var userForAttach = TryGetUserId(httpContext);
                // Connection.RemoteIpAddress can be null, for example on some non-TCP transports,
                // and then null is passed as the IP.
                var remoteIp = httpContext.Connection.RemoteIpAddress?.ToString();
                var data = LicensingService.AttachClient(request, userForAttach, remoteIp);
                var response = Serializer.EncapsulateResponse(LicensingSignedResponses.Sign(data), null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<SignedResponse<AttachClientResponse>>(ex);
            }
        })
        .WithName("AttachLicensingClient")
        .WithTags("Licensing")
        .WithSummary("Attach satellite client using attach grant");

        // Runs the same steps as clients/attach, so both routes behave identically and return the
        // same signed payload.
        app.MapPost("/licensing/activations", async (HttpContext httpContext) =>
        {
            try
            {
                var request = await Serializer.ParseRequest<AttachClientRequest>(httpContext);
                var userForAttach = TryGetUserId(httpContext);
                var remoteIp = httpContext.Connection.RemoteIpAddress?.ToString();
                var data = LicensingService.AttachClient(request, userForAttach, remoteIp);
                var response = Serializer.EncapsulateResponse(LicensingSignedResponses.Sign(data), null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<SignedResponse<AttachClientResponse>>(ex);
            }
        })
        .WithName("AttachLicensingClientLegacy")
        .WithTags("Licensing")
        .WithSummary("Deprecated alias for clients/attach");

        app.MapGet("/licensing/clients", (HttpContext httpContext, [FromQuery] Guid idSubscription) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListClients(user.Id, idSubscription);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicensingClients")
            .WithTags("Licensing");

        // Two ways to be allowed: a signed-in user, or an endpoint deleting only itself. For
        // example, endpoint A authenticating and requesting deletion of endpoint B fails the id
        // check and gets 401.
        app.MapDelete("/licensing/clients/{idEndpoint:guid}", (HttpContext httpContext, Guid idEndpoint) =>
        {
            try
            {
                var userId = TryGetUserId(httpContext);
                if (userId is null)
                {
                    // AuthenticateEndpoint may itself throw UnauthorizedAccessException, which the
                    // catch below turns into the same 401 as an id mismatch.
                    var epId = LicensingSessionApi.AuthenticateEndpoint(httpContext, LicensingProgram.DBAccess);
                    if (epId != idEndpoint)
                        throw new UnauthorizedAccessException();
                }

                // On the endpoint path userId is still null, so DetachClient is called with a null
                // user and the route id.
                LicensingService.DetachClient(idEndpoint, userId);
                var response = Serializer.EncapsulateResponse(true, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<bool>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                // Builds the same envelope that Unauthorized<bool>() would produce.
                return Results.Json(new Response<bool>
                {
                    Success = false,
                    ErrorData = new BackendError(-1, "Unauthorized Access")
                }, statusCode: 401);
            }
        })
        .WithName("DetachLicensingClient")
        .WithTags("Licensing");

        app.MapGet("/licensing/grants", (HttpContext httpContext, [FromQuery] Guid idSubscription) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListAttachGrants(user.Id, idSubscription);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListAttachGrants")
            .WithTags("Licensing");

        // The grant id comes from the route and must parse as a Guid because of the guid
        // constraint. Revocation is reported as a bare true.
        app.MapPost("/licensing/grants/{grantId:guid}/revoke", (HttpContext httpContext, Guid grantId) =>
            ExecuteUser(httpContext, user =>
            {
                LicensingService.RevokeAttachGrant(user.Id, grantId);
                var response = Serializer.EncapsulateResponse(true, null);
                return Results.Json(response);
            }))
            .WithName("RevokeAttachGrant")
            .WithTags("Licensing");

        // Rotation is user-scoped. The response is returned unsigned, so any new token travels in
        // plain RotateLicenseAttachTokenResponse form.
        app.MapPost("/licensing/bindings/rotate-token", async (HttpContext httpContext) =>
        {
            try
            {
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<RotateLicenseAttachTokenRequest>(httpContext);
                var data = LicensingService.RotateLicenseAttachToken(user.Id, request);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<RotateLicenseAttachTokenResponse>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized<RotateLicenseAttachTokenResponse>();
            }
        })
        .WithName("RotateLicenseAttachToken")
        .WithTags("Licensing")
        .WithSummary("Rotate subscription-scoped license attach token for a hub binding");

        // Creates a registration key for the authenticated user; the request says which binding,
        // and the service decides validity.
        app.MapPost("/licensing/grants/registration-keys", async (HttpContext httpContext) =>
        {
            try
            {
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<CreateClientRegistrationKeyRequest>(httpContext);
                var data = LicensingService.CreateClientRegistrationKey(user.Id, request);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<CreateClientRegistrationKeyResponse>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized<CreateClientRegistrationKeyResponse>();
            }
        })
        .WithName("CreateClientRegistrationKey")
        .WithTags("Licensing")
        .WithSummary("Create single-use client registration key for a hub binding");

        // Takes no parameters beyond the session; the whole listing is derived from the user id.
        app.MapGet("/licensing/portfolio", (HttpContext httpContext) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListPortfolio(user.Id);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicensingPortfolio")
            .WithTags("Licensing")
            .WithSummary("List all subscriptions accessible to the signed-in user with usage summary");

        app.MapGet("/licensing/hubs", (HttpContext httpContext) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListHubsPortfolio(user.Id);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicensingHubsPortfolio")
            .WithTags("Licensing")
            .WithSummary("List active hub bindings across all subscriptions for the signed-in user");

        app.MapGet("/licensing/clients-portfolio", (HttpContext httpContext) =>
            ExecuteUser(httpContext, user =>
            {
                var data = LicensingService.ListClientsPortfolio(user.Id);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicensingClientsPortfolio")
            .WithTags("Licensing")
            .WithSummary("List attached clients across all subscriptions for the signed-in user");

        // Audit listing is scoped by subscription and bounded by a limit taken from the query
        // string.
        app.MapGet("/licensing/audit", (HttpContext httpContext, [FromQuery] Guid idSubscription, [FromQuery] int limit) =>
            ExecuteUser(httpContext, user =>
            {
                // Zero or negative limits fall back to 50, while positive values pass through
                // unchanged. For example, limit=0 becomes 50, and limit=500 reaches ListAudit as
                // 500.
                var cap = limit > 0 ? limit : 50;
                var data = LicensingService.ListAudit(user.Id, idSubscription, cap);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }))
            .WithName("ListLicensingAudit")
            .WithTags("Licensing")
            .WithSummary("List licensing audit events for a subscription (paginated by limit, max 200)");

        // The caller is authenticated as an endpoint rather than a user, and the status returned
        // is for that endpoint's own id.
        app.MapGet("/licensing/status", (HttpContext httpContext) =>
        {
            try
            {
                var endpointId = LicensingSessionApi.AuthenticateEndpoint(httpContext, LicensingProgram.DBAccess);
                var data = LicensingService.GetLicenseStatus(endpointId);
                var response = Serializer.EncapsulateResponse(data, null);
                return Results.Json(response);
            }
            catch (LicensingException ex)
            {
                return LicensingError<LicenseStatusResponse>(ex);
            }
            catch (UnauthorizedAccessException)
            {
                // Same 401 envelope as elsewhere, typed as LicenseStatusResponse.
                return Results.Json(new Response<LicenseStatusResponse>
                {
                    Success = false,
                    ErrorData = new BackendError(-1, "Unauthorized Access")
                }, statusCode: 401);
            }
        })
        .WithName("GetLicensingStatus")
        .WithTags("Licensing");

    }

    /// <summary>
    /// Builds a hub fingerprint from query parameters only when hostnameHash is non-blank.
    /// SchemaVersion is fixed at 1 and Kind is always "hub". Missing platform defaults to "linux"
    /// and missing osVersion to an empty string. The hash is trimmed and lowercased, so " AB12 "
    /// becomes "ab12".
    /// </summary>
    private static MachineFingerprintDto? TryParseHubFingerprintFromQuery(HttpContext httpContext)
    {
        var hostHash = httpContext.Request.Query["hostnameHash"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(hostHash))
            return null;

        // A blank or missing installId becomes Guid.Empty in "D" form so ProductInstanceId is
        // never empty.
        var install = httpContext.Request.Query["installId"].FirstOrDefault() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(install))
            install = Guid.Empty.ToString("D");

        return new MachineFingerprintDto
        {
            SchemaVersion = 1,
            Platform = httpContext.Request.Query["platform"].FirstOrDefault() ?? "linux",
            ProductInstanceId = install,
            HostnameHash = hostHash.Trim().ToLowerInvariant(),
            OsVersion = httpContext.Request.Query["osVersion"].FirstOrDefault() ?? string.Empty,
            Kind = "hub"
        };
    }

    /// <summary>
    /// Treats only UnauthorizedAccessException as anonymous and returns null. Any other exception
    /// from AuthenticateUser propagates to the calling route.
    /// </summary>
    private static Guid? TryGetUserId(HttpContext httpContext)
    {
        try
        {
            return LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess).Id;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Authenticates, runs action with the user, and maps LicensingException and
    /// UnauthorizedAccessException to error envelopes typed Response&lt;object?&gt;. Exceptions
    /// thrown inside action are caught here too, because action runs within the try block.
    /// </summary>
    private static IResult ExecuteUser(HttpContext httpContext, Func<User, IResult> action)
    {
        try
        {
            var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
            return action(user);
        }
        catch (LicensingException ex)
        {
            return LicensingError<object?>(ex);
        }
        catch (UnauthorizedAccessException)
        {
            return Results.Json(new Response<object?>
            {
                Success = false,
                ErrorData = new BackendError(-1, "Unauthorized Access")
            }, statusCode: 401);
        }
    }

    /// <summary>
    /// Async counterpart of ExecuteUser. Because action is awaited inside the try block, exceptions
    /// raised after the first await are also caught and mapped.
    /// </summary>
    private static async Task<IResult> ExecuteUserAsync(HttpContext httpContext, Func<User, Task<IResult>> action)
    {
        try
        {
            var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
            return await action(user);
        }
        catch (LicensingException ex)
        {
            return LicensingError<object?>(ex);
        }
        catch (UnauthorizedAccessException)
        {
            return Results.Json(new Response<object?>
            {
                Success = false,
                ErrorData = new BackendError(-1, "Unauthorized Access")
            }, statusCode: 401);
        }
    }

    /// <summary>
    /// The exception message is sent to the client as is, and its StatusCode becomes the HTTP
    /// status. The error code is always -1.
    /// </summary>
    private static IResult LicensingError<T>(LicensingException ex)
    {
        var response = new Response<T>
        {
            Success = false,
            ErrorData = new BackendError(-1, ex.Message)
        };

        return Results.Json(response, statusCode: ex.StatusCode);
    }

    /// <summary>
    /// Fixed 401 envelope with the text "Unauthorized Access" and code -1; T only sets the
    /// envelope's payload type.
    /// </summary>
    private static IResult Unauthorized<T>()
    {
        return Results.Json(new Response<T>
        {
            Success = false,
            ErrorData = new BackendError(-1, "Unauthorized Access")
        }, statusCode: 401);
    }
}
