/*
 * Sets up versioned API documentation: the pipeline records each request's nonce before the UI,
 * and the UI's index page is rewritten so its script and style tags carry that nonce. The
 * CspOptions overload lets that page show data: images, and service registration adds document
 * generation, the version filters and API versioning. The services overload must run first,
 * because UseOurSwagger reads the version description provider.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Lantenix.Common.ExtensionMethods;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using Lantenix.Common.AspNetCore.Csp;

namespace Lantenix.Common.AspNetCore;

public static class OurSwaggerExtensions
{
    public static IApplicationBuilder UseOurSwagger(this IApplicationBuilder app)
    {
        // The nonce middleware comes first so that LastKnown is already set for this request when
        // the UI serves its index page below.
        return app
            .UseMiddleware<RegisterLastKnownNonceMiddleware>()
            .UseSwagger()
            .UseSwaggerUI(options =>
            {
                // Adds one UI entry per API version group, e.g. group v1 gives
                // /swagger/v1/swagger.json labelled V1.
                app
                    .ApplicationServices
                    .GetRequiredService<IApiVersionDescriptionProvider>()
                    .ApiVersionDescriptions
                    .ForEach(
                        description =>
                            options.SwaggerEndpoint(
                                $"/swagger/{description.GroupName}/swagger.json",
                                description.GroupName.ToUpperInvariant()
                            )
                    );
                // Runs each time the index page is served, so the nonce is read afresh per request
                // rather than fixed at startup.
                options.IndexStream = () =>
                {
                    var lastKnownNonce = app
                        .ApplicationServices
                        .GetRequiredService<LastKnownNonce>();

                    // Since we are using the CSP settings below we need to fix loading the embedded JS and CSS file
                    using var stream =
                        options.GetType().Assembly.GetManifestResourceStream("Swashbuckle.AspNetCore.SwaggerUI.index.html") ??
                        new MemoryStream();

                    // Every opening script and style tag gets a nonce attribute with the recorded
                    // value, which the CSP header built for the same request allows.
                    return stream
                        .ReadString()
                        .Replace("<script", $"<script nonce=\"{lastKnownNonce.LastKnown!.Value}\"")
                        .Replace("<style", $"<style nonce=\"{lastKnownNonce.LastKnown!.Value}\"")
                        .ToStream();
                };
            });
    }

    // yep, we need to add cspConfigurator to add images from the swagger site
    public static CspOptions AddSwagger(this CspOptions options)
    {
        // Only the UI index page gets data: in img-src, and other paths keep the policy. Assigning
        // AddPerRequestConfiguration replaces any callback set earlier.
        return options with
        {
            AddPerRequestConfiguration =
                (cspOptions, request)
                    =>
                    request.Path.ToString().EndsWith("/swagger/index.html")
                        ? cspOptions with
                        {
                            Images = cspOptions.Images.Allow("data:")
                        }
                        : cspOptions
        };
    }

    public static IServiceCollection AddOurSwagger(
        this IServiceCollection services,
        SwaggerOptions settings)
    {
        // The settings are registered as a singleton, which ConfigureSwaggerOptions reads to add
        // one document per API version.
        services.AddSingleton(settings)
            .AddTransient<IConfigureOptions<SwaggerGenOptions>, ConfigureSwaggerOptions>();

        return services
            .AddSwaggerGen(genOptions =>
            {
                genOptions.OperationFilter<RemoveVersionParameterFilter>();
                genOptions.DocumentFilter<ReplaceVersionWithExactValueInPathFilter>();

                // Schema ids combine namespace and friendly type name, so same-named types from
                // different namespaces don't clash.
                genOptions.CustomSchemaIds(type => type.Namespace + "." + type.GetFriendlyName());
                genOptions.SchemaFilter<ExportMethodNamesAsEnum>();

                settings.GenOptions(genOptions);
            })
            .AddApiVersioning(versioningOptions =>
            {
                // https://github.com/dotnet/aspnet-api-versioning/wiki/API-Documentation#basic-integration
                versioningOptions.AssumeDefaultVersionWhenUnspecified = true;
                versioningOptions.ReportApiVersions = true;
                versioningOptions.Conventions.Add(new AddVersionToActionsWithoutVersionAttributeConvention());
            })
            .AddVersionedApiExplorer(apiOptions =>
            {
                apiOptions.GroupNameFormat = "'v'VVV";
                apiOptions.AssumeDefaultVersionWhenUnspecified = true;
            });
    }
}
