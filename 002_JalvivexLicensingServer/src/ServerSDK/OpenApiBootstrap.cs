/*
 * Registers the OpenAPI document generator and serves its JSON and a browsing UI.
 * AddBillingOpenApi runs at service registration and UseBillingOpenApi on the built app; the UI's
 * endpoint path must match the 'v1' document name given to SwaggerDoc.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;

namespace ServerSDK;

/// <summary>Swagger document at /swagger/v1/swagger.json and its UI at /swagger.</summary>
public static class OpenApiBootstrap
{
    public static void AddBillingOpenApi(IServiceCollection services, string title, params Assembly[] documentedAssemblies)
    {
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc("v1", new OpenApiInfo { Title = title, Version = "v1" });
            // Types that share a name in different namespaces get distinct schema ids.
            options.CustomSchemaIds(type => type.FullName?.Replace('+', '.'));
            foreach (var assembly in documentedAssemblies)
            {
                // XML doc files are looked up beside the app as the assembly name plus '.xml'; a
                // missing file is skipped, so those types appear without descriptions.
                var xml = Path.Combine(AppContext.BaseDirectory, assembly.GetName().Name + ".xml");
                if (File.Exists(xml))
                    options.IncludeXmlComments(xml);
            }
        });
    }

    public static void UseBillingOpenApi(WebApplication app)
    {
        app.UseSwagger();
        app.UseSwaggerUI(options => options.SwaggerEndpoint("/swagger/v1/swagger.json", "v1"));
    }
}
