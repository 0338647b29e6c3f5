/*
 * Adds one security header to every response that passes this point, with the header value that
 * the enum member stands for (StrictOriginWhenCrossOrigin gives strict-origin-when-cross-origin).
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Lantenix.Common.AspNetCore;

public static class SecurityHeaderExtensions
{
    public static IApplicationBuilder AddReferrerPolicy(this IApplicationBuilder app, ReferrerPolicy policy) =>
        app.AddHeader("Referrer-Policy", ToHeaderValue(policy));

    public static IApplicationBuilder AddXContentTypeOptions(this IApplicationBuilder app, XContentOptions options) =>
        app.AddHeader("X-Content-Type-Options", options.ToString().ToLowerInvariant());

    public static IApplicationBuilder AddXFrameOptions(this IApplicationBuilder app, XFrameOptions options) =>
        app.AddHeader("X-Frame-Options", options.ToString().ToUpperInvariant());

    public static IApplicationBuilder AddCrossOriginEmbedderPolicy(
        this IApplicationBuilder app, CrossOriginEmbedderPolicy policy) =>
        app.AddHeader("Cross-Origin-Embedder-Policy", ToHeaderValue(policy));

    public static IApplicationBuilder AddCrossOriginResourcePolicy(
        this IApplicationBuilder app, CrossOriginResourcePolicy policy) =>
        app.AddHeader("Cross-Origin-Resource-Policy", ToHeaderValue(policy));

    public static IApplicationBuilder AddCrossOriginOpenerPolicy(
        this IApplicationBuilder app, CrossOriginOpenerPolicy policy) =>
        app.AddHeader("Cross-Origin-Opener-Policy", ToHeaderValue(policy));

    private static string ToHeaderValue(Enum value) =>
        Regex.Replace(value.ToString(), "(?<!^)([A-Z])", "-$1").ToLowerInvariant();

    private static IApplicationBuilder AddHeader(this IApplicationBuilder app, string name, string value) =>
        app.Use(async (context, next) =>
        {
            context.Response.Headers[name] = value;
            await next(context);
        });
}
