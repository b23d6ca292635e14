/*
 * Builds and configures the ASP.NET Core host for the licensing API, then returns it unstarted.
 * The request pipeline runs in a fixed order: forwarded headers and HTTPS enforcement when
 * required, search-engine exclusion headers, OpenAPI, the per-request licensing context, no-cache
 * headers, static files, redirects, and finally the API routes. Each API route reads its JSON body
 * through Serializer and calls LicensingSessionApi or PasswordRecoveryApi. It wraps the result in
 * a Response envelope and turns known exceptions into failed envelopes with an error status.
 * Callers can adjust the web host before services are registered and the app after every route is
 * mapped.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Models;
using ServerSDK;

namespace Jalvivex.Licensing.Server.Host;

/// <summary>
/// Builds the Jalvivex Licensing API host.
/// </summary>
public static class LicensingWebApplication
{
    /// <summary>
    /// Args defaults to an empty array and the content root to the application base directory.
    /// configureWebHost runs before any service is registered. configureApp runs after all built-in
    /// routes are mapped, so a caller such as a test can add routes or middleware last.
    /// </summary>
    public static WebApplication Build(
        string[]? args = null,
        Action<IWebHostBuilder>? configureWebHost = null,
        Action<WebApplication>? configureApp = null,
        string? contentRootPath = null,
        string? webRootPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ContentRootPath = contentRootPath ?? AppContext.BaseDirectory,
            WebRootPath = webRootPath,
        });

        configureWebHost?.Invoke(builder.WebHost);

        OpenApiBootstrap.AddBillingOpenApi(
            builder.Services,
            "Jalvivex Licensing API",
            typeof(LicensingProgram).Assembly,
            typeof(Models.LoginUserRequest).Assembly);

        // Only when HTTPS is required does the app trust X-Forwarded-For and X-Forwarded-Proto
        // from a proxy for the client address and scheme. This pairs with UseForwardedHeaders
        // below.
        if (RequiresHttps(builder.Environment))
        {
            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders =
                    Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
                    | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
            });
        }

        // Key derivation is initialized from the host environment before the app is built, so it
        // is ready before any endpoint handles a request.
        LicensingKeyDerivation.Initialize(builder.Environment);

        var app = builder.Build();

        // RequiresHttps is evaluated again here. It reads the same environment variables, so it
        // gives the same answer as at registration unless they change between the two calls.
        if (RequiresHttps(app.Environment))
        {
            // Forwarded headers must be applied before redirection. That way a request the proxy
            // received over HTTPS is seen as HTTPS and is not redirected again.
            app.UseForwardedHeaders();
            app.UseHttpsRedirection();
            app.UseHsts();
        }

        app.Use(async (context, next) =>
        {
            // OnStarting runs just before headers are sent. The exclusion headers are therefore
            // added to responses produced by any later middleware, including redirects, static
            // files and error envelopes.
            context.Response.OnStarting(() =>
            {
                SearchEngineExclusionHeaders.Apply(context.Response);
                return Task.CompletedTask;
            });
            await next();
        });

        OpenApiBootstrap.UseBillingOpenApi(app);

        app.Use(async (context, next) =>
        {
            // Every request that reaches this point has the licensing context filled from the
            // HttpContext before later middleware and endpoints run.
            LicensingRequestContext.ApplyFromHttpContext(context);
            await next();
        });

        app.Use(async (context, next) =>
        {
            // The path is checked when the request arrives, but the headers are written when the
            // response starts, so a handler cannot drop them.
            if (NoCacheResponseHeaders.IsNoCachePath(context.Request.Path))
            {
                context.Response.OnStarting(() =>
                {
                    NoCacheResponseHeaders.Apply(context.Response);
                    return Task.CompletedTask;
                });
            }

            await next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // Static file responses also get the no-cache headers at prepare time when their
                // path matches.
                if (NoCacheResponseHeaders.IsNoCachePath(ctx.Context.Request.Path))
                    NoCacheResponseHeaders.Apply(ctx.Context.Response);
            },
        });
        // These redirects are non-permanent (302), so clients do not cache the target.
        app.MapGet("/openapi", () => Results.Redirect("/swagger/v1/swagger.json", permanent: false))
            .ExcludeFromDescription();
        app.MapGet("/", () => Results.Redirect("/portal/index.html", permanent: false))
            .ExcludeFromDescription();
        // Unlike the root redirect, this one keeps the query string. For example, /portal?tab=2
        // goes to /portal/index.html?tab=2.
        app.MapGet("/portal", RedirectPortalIndex).ExcludeFromDescription();

        // The routes defined in this class are mapped first, then those from LicensingEndpoints,
        // and then the caller's configureApp.
        MapLicensingEndpoints(app);
        LicensingEndpoints.Map(app);
        configureApp?.Invoke(app);

        return app;
    }

    /// <summary>
    /// LICENSING_ALLOW_HTTP takes precedence over LICENSING_REQUIRE_HTTPS. With both set to "1" the
    /// result is false. With neither set, HTTPS is required everywhere except the Development and
    /// Testing environments, so Production yields true.
    /// </summary>
    private static bool RequiresHttps(IHostEnvironment environment)
    {
        if (IsTruthy(Environment.GetEnvironmentVariable("LICENSING_ALLOW_HTTP")))
            return false;
        if (IsTruthy(Environment.GetEnvironmentVariable("LICENSING_REQUIRE_HTTPS")))
            return true;
        return !environment.IsDevelopment() && !environment.IsEnvironment("Testing");
    }

    /// <summary>
    /// Only "1" or "true" count, in any letter case. Null, "yes", "0" or "true " with a trailing
    /// space yield false.
    /// </summary>
    private static bool IsTruthy(string? value) =>
        string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static IResult RedirectPortalIndex(HttpContext context)
    {
        // QueryString.Value already includes the leading '?', so it is appended as is. When there
        // is no query it becomes an empty string.
        var query = context.Request.QueryString.Value ?? string.Empty;
        return Results.Redirect($"/portal/index.html{query}", permanent: false);
    }

    public static void MapLicensingEndpoints(WebApplication app)
    {
        // No exceptions are caught in this route, so parse or login failures are left to the
        // framework's default handling.
        app.MapPost("/auth/sessions", async (HttpContext httpContext) =>
        {
            var request = await Serializer.ParseRequest<LoginUserRequest>(httpContext);
            var response = LicensingSessionApi.LoginUser(request, httpContext);
            return Serializer.EncapsulateResponse(response);
        })
        .WithName("CreateUserSession")
        .WithTags("AUTH")
        .WithSummary("Log in a user")
        .WithDescription(
            "Authenticates email and password and returns a session token and signature.")
        .Accepts<LoginUserRequest>("application/json")
        .Produces<Response<LoginUserResponse>>();

        app.MapPost("/auth/password-recovery/request", async (HttpContext httpContext) =>
        {
            var request = await Serializer
                .ParseRequest<PasswordRecoveryRequest>(httpContext);
            // RequestAborted is passed so the recovery work can be cancelled when the client
            // disconnects.
            var response = await PasswordRecoveryApi.RequestRecoveryAsync(
                request,
                httpContext.RequestAborted);
            return Results.Json(Serializer.EncapsulateResponse(response));
        })
        .WithName("RequestPasswordRecovery")
        .WithTags("AUTH")
        .WithSummary("Request password recovery email")
        .WithDescription(
            "Sends a six-digit TOTP recovery code to the account email when it exists. "
            + "Always returns success to avoid email enumeration.")
        .Accepts<PasswordRecoveryRequest>("application/json")
        .Produces<Response<PasswordRecoveryRequestResponse>>();

        app.MapPost("/auth/password-recovery/confirm", async (HttpContext httpContext) =>
        {
            // Only PasswordRecoveryException becomes a 400 envelope carrying its message. Any
            // other exception propagates.
            try
            {
                var request = await Serializer
                    .ParseRequest<PasswordRecoveryConfirmRequest>(httpContext);
                var response = PasswordRecoveryApi.ConfirmRecovery(request);
                return Results.Json(Serializer.EncapsulateResponse(response));
            }
            catch (PasswordRecoveryException ex)
            {
                return Results.Json(
                    new Response<PasswordRecoveryConfirmResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, ex.Message),
                    },
                    statusCode: 400);
            }
        })
        .WithName("ConfirmPasswordRecovery")
        .WithTags("AUTH")
        .WithSummary("Confirm recovery code and set new password")
        .WithDescription(
            "Verifies the six-digit TOTP code against the user's stored recovery secret "
            + "and updates the password.")
        .Accepts<PasswordRecoveryConfirmRequest>("application/json")
        .Produces<Response<PasswordRecoveryConfirmResponse>>()
        .Produces<Response<PasswordRecoveryConfirmResponse>>(StatusCodes.Status400BadRequest);

        app.MapGet("/user-accesses", (HttpContext httpContext) =>
        {
            try
            {
                // The user is authenticated from the request, and access is listed for that user's
                // Id only. An authentication failure becomes a 401 envelope, while other
                // exceptions propagate.
                var user = LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var response = LicensingSessionApi.ListUserAccess(user.Id);
                return Results.Json(Serializer.EncapsulateResponse(response));
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(
                    new Response<UserAccessResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, "Unauthorized Access"),
                    },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
        })
        .WithName("ListUserAccesses")
        .WithTags("AUTH")
        .WithSummary("List user service access")
        .WithDescription(
            "Returns access grants for the authenticated user. Requires Auth header (userId, ipAddress, exp, hash).")
        .Produces<Response<UserAccessResponse>>();

        app.MapPost("/endpoints/credentials", async (HttpContext httpContext) =>
        {
            try
            {
                // Authentication runs before the body is read, and its result is not used further.
                // It only gates the call. A LicensingException is mapped to the status code it
                // carries.
                LicensingSessionApi.AuthenticateUser(httpContext, LicensingProgram.DBAccess);
                var request = await Serializer.ParseRequest<CreateEndpointCredentialRequest>(httpContext);
                var response = LicensingSessionApi.CreateEndpointCredentials(request);
                return Results.Json(Serializer.EncapsulateResponse(response));
            }
            catch (LicensingException ex)
            {
                return Results.Json(
                    new Response<CreateEndpointCredentialResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, ex.Message),
                    },
                    statusCode: ex.StatusCode);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(
                    new Response<CreateEndpointCredentialResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, "Unauthorized Access"),
                    },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
        })
        .WithName("CreateEndpointCredentials")
        .WithTags("AUTH")
        .WithSummary("Register endpoint credentials")
        .WithDescription(
            "Creates or updates endpoint credentials for a service. Requires user Auth header.")
        .Accepts<CreateEndpointCredentialRequest>("application/json")
        .Produces<Response<CreateEndpointCredentialResponse>>();

        app.MapPost("/auth/machine-sessions", async (HttpContext httpContext) =>
        {
            try
            {
                // The body is parsed as a Request envelope and only its RequestData is passed on,
                // unlike user login, which parses the bare model.
                var request = await Serializer.ParseRequest<Request<LoginMachineRequest>>(httpContext);
                var response = LicensingSessionApi.LoginMachine(request.RequestData!);
                return Results.Json(Serializer.EncapsulateResponse(response));
            }
            catch (LicensingException ex)
            {
                return Results.Json(
                    new Response<LoginMachineResponse>
                    {
                        Success = false,
                        ErrorData = new BackendError(-1, ex.Message),
                    },
                    statusCode: ex.StatusCode);
            }
        })
        .WithName("CreateMachineSession")
        .WithTags("AUTH")
        .WithSummary("Log in a machine")
        .WithDescription(
            "Authenticates a machine using machine id and token.")
        .Accepts<Request<LoginMachineRequest>>("application/json")
        .Produces<Response<LoginMachineResponse>>();

        // The result is true when authentication yields a non-empty endpoint id. Authorization
        // failures and any other exception become a false envelope with error data, with no error
        // status code set here.
        app.MapGet("/heartbeat", async (HttpContext httpContext) =>
            {
                try
                {
                    var endpointId = LicensingSessionApi.AuthenticateEndpoint(httpContext, LicensingProgram.DBAccess);
                    return Serializer.EncapsulateResponse(endpointId != Guid.Empty);
                }
                catch (UnauthorizedAccessException)
                {
                    return Serializer.EncapsulateResponse(
                        false,
                        new BackendError(-1, "Unauthorized Access"));
                }
                catch (Exception exception)
                {
                    return Serializer.EncapsulateResponse(
                        false,
                        new BackendError(exception));
                }
            })
            .WithName("VerifyEndpointHeartbeat")
            .WithTags("AUTH")
            .WithSummary("Verify endpoint authentication")
            .WithDescription(
                "Validates the Auth header (endpoint id, exp, hash). Returns whether the endpoint machine token is valid.")
            .Produces<Response<bool>>();
    }
}

/// <summary>
/// The private constructor stops instances from being created outside the class, which has no other
/// members.
/// </summary>
public sealed class LicensingApiEntryPoint
{
    private LicensingApiEntryPoint()
    {
    }
}
