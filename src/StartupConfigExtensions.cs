/*
 * Registers and wires a web service's shared infrastructure in two steps. AddForRecommendedOrder
 * reads one caller-supplied options object and registers JSON, controllers, token-based auth,
 * Swagger, compression, CORS, HSTS and CSP. UseRecommendedOrder then builds the middleware
 * pipeline in a fixed order and stores the application's service provider in a static field.
 * Several auth option delegates read that field, so those delegates must not run before
 * UseRecommendedOrder has been called. The remaining types plug into Swagger generation and API
 * versioning: one document per API version, a default version 1 for unversioned actions, and
 * method names exposed as string enums.
 */
using System.Collections.Immutable;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using Duende.AccessTokenManagement;
using Duende.AccessTokenManagement.OpenIdConnect;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Versioning.Conventions;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Lantenix.Common.AspNetCore.Authorization;
using Lantenix.Common.AspNetCore.Csp;
using Lantenix.Common.ExtensionMethods;
using Lantenix.Common.Logging;
using Lantenix.Common.Utilities;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Lantenix.Common.AspNetCore;

public static class StartupConfigExtensions
{
    /// <summary>
    /// Static, so every call in the process shares it. It stays null until UseRecommendedOrder
    /// assigns it, and the token-endpoint and OpenID Connect authority delegates below dereference
    /// it with a null-forgiving operator.
    /// </summary>
    private static IServiceProvider? LastKnownProvider;

    /// <summary>
    /// The options function runs at most once, through the Lazy below, and receives
    /// RecommendedOrderOptions.Empty as its starting value. Its result is first read during
    /// registration by the controller check, so the function runs then and not later.
    /// </summary>
    public static IServiceCollection AddForRecommendedOrder(
        this IServiceCollection services,
        Func<INeedAnApplicationName, RecommendedOrderOptions> options
    )
    {
        var retrievedOptions = new Lazy<RecommendedOrderOptions>(
            () => options(RecommendedOrderOptions.Empty)
        );
        IMvcCoreBuilder mvcCoreBuilder = services
            .AddMvcCore()
            .AddNewtonsoftJson(opts =>
            {
                opts.SerializerSettings.Converters.Add(new StringEnumConverter());
                // Runs after the enum converter is added, so the caller's settings can replace or
                // remove it.
                retrievedOptions.Value.JsonSerializerOptions(opts.SerializerSettings);
            });

        // Controllers are only added when the caller supplies controller options or asks for
        // JSON-only controllers. Otherwise only MVC core and the Newtonsoft formatter are
        // registered.
        if (
            retrievedOptions.Value.ControllerOptions != null
            || retrievedOptions.Value.ControllersOnlyUseJson
        )
        {
            services.AddControllers(options =>
            {
                // The JSON-only Consumes and Produces filters are added first, so a
                // ControllerOptions delegate can still change them. A null delegate is treated as
                // doing nothing.
                if (retrievedOptions.Value.ControllersOnlyUseJson)
                {
                    options.Filters.Add(
                        new ConsumesAttribute("application/json")
                    );
                    options.Filters.Add(
                        new ProducesAttribute("application/json")
                    );
                }

                (retrievedOptions.Value.ControllerOptions ?? (c => c)).Invoke(options);
            });
        }

        // A null ApplicationParts list adds no parts.
        retrievedOptions
            .Value.ApplicationParts?.ForEach(assembly =>
                mvcCoreBuilder.AddApplicationPart(assembly)
            );

        // Uses a fixed Authority if one is set, otherwise awaits DeferredAuthority with the given
        // provider, otherwise throws. Trailing slashes are trimmed, so an authority ending in "/"
        // still yields a single slash before "/connect/token" or
        // "/.well-known/openid-configuration".
        async Task<string> EnsuredAuthority(IServiceProvider provider) =>
            (
                retrievedOptions?.Value.AuthorizationOptions?.Authority
                ?? await retrievedOptions?.Value.AuthorizationOptions?.DeferredAuthority(provider)!
                ?? throw new InvalidOperationException("Authority not configured")
            ).Trim('/');

        if (retrievedOptions.Value.AuthorizationOptions != null)
        {
            // With no explicit ClientId, the application name is used as client id, as the token
            // audience and as the OIDC client.
            var ensuredClientId =
                retrievedOptions.Value.AuthorizationOptions.ClientId
                ?? retrievedOptions.Value.ApplicationName;
            services
                .AddOpenIdConnectAccessTokenManagement()
                .AddClientCredentialsTokenManagement()
                .AddClient(
                    "idsrv.client",
                    client =>
                    {
                        // Blocks on the authority lookup and reads the static provider. This only
                        // works once UseRecommendedOrder has set it, which happens before the
                        // option is first resolved.
                        client.TokenEndpoint =
                            EnsuredAuthority(LastKnownProvider!).Result + "/connect/token";
                        client.ClientId = ensuredClientId;
                        client.ClientSecret = retrievedOptions
                            .Value.AuthorizationOptions
                            .ClientSecret;
                        client.Scope = "IdentityServerApi";
                    }
                );
            // What ApplicationRolesTransformation and the token management need, unless the
            // caller registered its own.
            services.AddLazyCache().AddDistributedMemoryCache();
            services.TryAddSingleton<ILog, Log>();
            services.TryAddSingleton<ISerializeToHumanReadable, HumanReadableJsonSerializer>();
            services.TryAddSingleton<ITimeProvider, SystemTimeProvider>();
            services
                .AddSingleton<JwtSecurityTokenHandler>()
                .AddHttpClient<IdSrvClient>(
                    (provider, client) =>
                    {
                        // Unlike the delegates that read LastKnownProvider, this one uses the
                        // provider passed to the HttpClient factory. Outgoing IdSrvClient requests
                        // receive a client-credentials token from the "idsrv.client" registration.
                        client.BaseAddress = EnsuredAuthority(provider).Result.ToUri();
                    }
                )
                .AddClientCredentialsTokenHandler("idsrv.client");
            // The factory runs on first resolution. It downloads the discovery document
            // synchronously and then reuses its signing keys for the life of the singleton. The
            // expected issuer is the trimmed authority and the expected audience is the resolved
            // client id.
            services.AddSingleton<TokenValidationParameters>(provider =>
            {
                var authority = EnsuredAuthority(provider).Result;
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    authority + "/.well-known/openid-configuration",
                    new OpenIdConnectConfigurationRetriever()
                );
                var config = configurationManager.GetConfigurationAsync().Result;

                return new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = authority,
                    ValidateAudience = true,
                    ValidAudience = ensuredClientId,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKeys = config.SigningKeys,
                    ValidateLifetime = true
                };
            });

            // Cookies are the default scheme and OpenID Connect handles challenges, so an
            // unauthenticated request is redirected to sign in. The caller's hook runs after both
            // defaults are set and can override them.
            services
                .AddSingleton<IClaimsTransformation, ApplicationRolesTransformation>()
                .AddAuthentication(options =>
                {
                    options.DefaultScheme = LantenixAuthorizationOptions.AuthenticationScheme;
                    options.DefaultChallengeScheme = LantenixAuthorizationOptions.ChallengeScheme;
                    retrievedOptions.Value.AuthorizationOptions.CustomAuthenticationOptions(
                        options
                    );
                })
                .AddCookie(
                    LantenixAuthorizationOptions.AuthenticationScheme,
                    options =>
                        retrievedOptions.Value.AuthorizationOptions.CustomCookieAuthenticationOptions(
                            options
                        )
                )
                .AddOpenIdConnect(
                    LantenixAuthorizationOptions.ChallengeScheme,
                    options =>
                    {
                        // Adds one trailing slash back onto the trimmed authority.
                        options.Authority =
                            EnsuredAuthority(LastKnownProvider!).Result + "/";
                        options.ClientSecret = retrievedOptions
                            .Value.AuthorizationOptions
                            .ClientSecret;
                        options.ClientId = ensuredClientId;
                        options.Scope.Add("roles offline_access");
                        options.RequireHttpsMetadata = true;
                        // Authorization code flow with PKCE. SaveTokens keeps the received tokens
                        // in the auth cookie, where token management can read them.
                        options.ResponseType = "code";
                        options.UsePkce = true;
                        options.SaveTokens = true;
                        options.TokenValidationParameters = new TokenValidationParameters
                        {
                            NameClaimType = "sub",
                            RoleClaimType = ClaimTypes.Role
                        };
                        // Runs last, so any setting above can be overridden.
                        retrievedOptions
                            .Value.AuthorizationOptions.CustomOpenIdConnectOptions(options);
                    }
                );
        }

        // Swagger options start from SwaggerOptions.Empty with the application name filled in,
        // then pass through the caller's SwaggerOptions function.
        return services
            .AddOurSwagger(retrievedOptions.Value.SwaggerOptions(SwaggerOptions.Empty with
                {
                    ApplicationName = retrievedOptions.Value.ApplicationName
                }
            ))
            .AddResponseCompression(compressionOptions =>
            {
                compressionOptions.Providers.Add<GzipCompressionProvider>();
                // Compression is also enabled for HTTPS responses; by default the middleware
                // leaves those uncompressed.
                compressionOptions.EnableForHttps = true;
            })
            .AddCors(corsOptions =>
                corsOptions.AddDefaultPolicy(builder =>
                {
                    // The default CORS policy allows only the trusted locations, and the caller's
                    // hook can add methods, headers or credentials.
                    builder.WithOrigins(retrievedOptions.Value.TrustedLocations.ToArray());
                    retrievedOptions.Value.RecommendedSecurityOptions.ConfigureCors(builder);
                })
            )
            .AddHsts(hstsOptions =>
            {
                // Defaults are preload, subdomains and 90 days, applied before the caller's hook
                // so the hook can change them.
                hstsOptions.Preload = true;
                hstsOptions.IncludeSubDomains = true;
                hstsOptions.MaxAge = TimeSpan.FromDays(90);
                retrievedOptions.Value.RecommendedSecurityOptions.ConfigureHsts(hstsOptions);
            })
            .AddScoped<CspNonce>()
            .AddSingleton<LastKnownNonce>()
            .AddCsp(cspOptions =>
            {
                // Baseline policy: plugins and framing by other sites are disallowed, and every
                // other listed directive is limited to the same origin.
                var baseCspRestrictions = cspOptions with
                {
                    Objects = cspOptions.Objects.AllowNone(),
                    FrameAncestors = cspOptions.FrameAncestors.AllowNone(),
                    BaseUris = cspOptions.BaseUris.AllowSelf(),
                    Defaults = cspOptions.Defaults.AllowSelf(),
                    Connects = cspOptions.Connects.AllowSelf(),
                    Fonts = cspOptions.Fonts.AllowSelf(),
                    Images = cspOptions.Images.AllowSelf(),
                    Manifests = cspOptions.Manifests.AllowSelf(),
                    Media = cspOptions.Media.AllowSelf(),
                    Scripts = cspOptions.Scripts.AllowSelf(),
                    Styles = cspOptions.Styles.AllowSelf()
                };
                var adjustedForOurPreferences = OurSwaggerExtensions.AddSwagger(baseCspRestrictions);
                // Each trusted location produces a copy of the running policy in which the listed
                // directives also allow that location, beside the baseline and earlier locations.
                // With no trusted locations, the Swagger-adjusted policy passes through unchanged.
                var modifiedWithTrustedLocations = retrievedOptions.Value.TrustedLocations.Aggregate(
                    adjustedForOurPreferences,
                    (current, trustedLocation) => current with
                    {
                        Objects = current.Objects.Allow(trustedLocation),
                        Connects = current.Connects.Allow(trustedLocation),
                        Fonts = current.Fonts.Allow(trustedLocation),
                        Images = current.Images.Allow(trustedLocation),
                        Manifests = current.Manifests.Allow(trustedLocation),
                        Scripts = current.Scripts.Allow(trustedLocation),
                        Styles = current.Styles.Allow(trustedLocation)
                    }
                );
                // The caller's hook receives the finished policy and returns the one that is
                // registered.
                return retrievedOptions.Value.RecommendedSecurityOptions.ConfigureCsp(
                    modifiedWithTrustedLocations
                );
            });
    }

    /// <summary>
    /// The pipeline order is HTTPS redirection (optional), HSTS, cookie policy, routing, security
    /// headers, CSP, CORS, authentication and authorization (optional), compression, then Swagger.
    /// CORS and authorization come after routing, as endpoint-aware middleware requires.
    /// </summary>
    public static IApplicationBuilder UseRecommendedOrder(
        this IApplicationBuilder app,
        Func<UseRecommendedOrderOptions, UseRecommendedOrderOptions>? options = null
    )
    {
        // Must be assigned before the auth option delegates run for the first time, because they
        // read this field.
        LastKnownProvider = app.ApplicationServices;
        var retrieveOptions = new Lazy<UseRecommendedOrderOptions>(
            () => (options ?? (c => c)).Invoke(UseRecommendedOrderOptions.Empty)
        );

        if (retrieveOptions.Value.UseHttpsRedirection)
        {
            app.UseHttpsRedirection();
        }

        app.UseHsts()
            .UseCookiePolicy(new CookiePolicyOptions
            {
                Secure = CookieSecurePolicy.Always,
                HttpOnly = HttpOnlyPolicy.Always,
                MinimumSameSitePolicy = retrieveOptions.Value.MinimumSameSite,
            })
            .UseRouting()
            .AddReferrerPolicy(ReferrerPolicy.StrictOriginWhenCrossOrigin)
            .AddXContentTypeOptions(XContentOptions.NoSniff)
            .AddXFrameOptions(XFrameOptions.SameOrigin)
            .AddCrossOriginEmbedderPolicy(CrossOriginEmbedderPolicy.RequireCorp)
            .AddCrossOriginResourcePolicy(CrossOriginResourcePolicy.SameOrigin)
            .AddCrossOriginOpenerPolicy(CrossOriginOpenerPolicy.SameOrigin)
            .UseCsp(true)
            .UseCors();

        // Off by default in Empty, so a service that registered AuthorizationOptions must also
        // enable this. Otherwise the cookie and OIDC handlers never run.
        if (retrieveOptions.Value.UseAuthorization)
        {
            app.UseAuthentication().UseAuthorization();
        }

        app.UseResponseCompression().UseOurSwagger();
        return app;
    }
}

/// <summary>
/// Empty gives the most secure SameSite setting, no authentication middleware, and HTTPS
/// redirection turned on.
/// </summary>
public record UseRecommendedOrderOptions(
    SameSite MinimumSameSite,
    bool UseAuthorization,
    bool UseHttpsRedirection
)
{
    public static UseRecommendedOrderOptions Empty { get; } =
        new(SameSite.MostSecure, false, true);
}

/// <summary>
/// Holds a CspNonce that can be replaced and starts as a fresh instance. A value set during a
/// request is seen only by that request's own flow, so concurrent requests keep their own nonce.
/// </summary>
public class LastKnownNonce
{
    private readonly CspNonce _initial = new();
    private readonly AsyncLocal<CspNonce?> _lastKnown = new();

    public CspNonce LastKnown
    {
        get => _lastKnown.Value ?? _initial;
        set => _lastKnown.Value = value;
    }
}

public class ConfigureSwaggerOptions : IConfigureOptions<SwaggerGenOptions>
{
    private readonly IApiVersionDescriptionProvider _provider;
    private readonly SwaggerOptions _options;

    public ConfigureSwaggerOptions(IApiVersionDescriptionProvider provider, SwaggerOptions options)
    {
        _provider = provider;
        _options = options;
    }

    /// <summary>
    /// Adds one Swagger document per API version group. For example, version 1.0 of an application
    /// named Orders gets the title "Orders API 1.0".
    /// </summary>
    public void Configure(SwaggerGenOptions options)
    {
        _provider.ApiVersionDescriptions.ForEach(description =>
            options.SwaggerDoc(
                description.GroupName,
                new OpenApiInfo
                {
                    Title = $"{_options.ApplicationName} API {description.ApiVersion}",
                    Version = description.ApiVersion.ToString(),
                }
            )
        );
    }
}

public class AddVersionToActionsWithoutVersionAttributeConvention
    : IControllerConvention
{
    /// <summary>
    /// Returns false and leaves the controller alone when the controller itself carries an
    /// ApiVersion attribute. Otherwise each action without its own ApiVersion attribute is mapped
    /// to version 1, and the method returns true. For example, a controller with actions Get and
    /// Post, where Post is marked version 2, leaves Post at version 2 and gives Get version 1.
    /// </summary>
    public bool Apply(
        IControllerConventionBuilder controller,
        ControllerModel controllerModel
    )
    {
        if (controllerModel.Attributes.OfType<ApiVersionAttribute>().Any())
        {
            return false;
        }

        controllerModel
            .Actions.Where(action => !action.Attributes.OfType<ApiVersionAttribute>().Any())
            .ForEach(action => controller.Action(action.ActionMethod).HasApiVersion(1));

        return true;
    }
}

public class ExportMethodNamesAsEnum : ISchemaFilter
{
    public void Apply(OpenApiSchema schema, SchemaFilterContext context)
    {
        // The attribute is searched including inherited ones, so subclasses of a marked type are
        // exported as well.
        if (
            context.Type.GetCustomAttributes(typeof(WantMyMethodNamesExportedAsEnumAttribute), true)
                .Any()
        )
        {
            schema.Type = "string";
            schema.AdditionalProperties = null;

            // GetMethods returns public instance and static methods, inherited ones included, so
            // object members such as ToString and Equals appear too. Distinct collapses overloads:
            // a type with Start and two Stop overloads yields Start and Stop once each, plus the
            // inherited names.
            context
                .Type.GetMethods()
                .Select(methodInfo => methodInfo.Name)
                .Distinct()
                .Select(name => new OpenApiString(name))
                .ForEach(schema.Enum.Add);
        }
    }
}
