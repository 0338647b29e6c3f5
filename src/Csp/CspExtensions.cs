/*
 * AddCsp applies the caller's configurator to the empty policy and registers the result as a
 * singleton, which the middleware added by UseCsp reads on every request.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Lantenix.Common.AspNetCore.Csp;

public static class CspExtensions
{
    public static IServiceCollection AddCsp(
        this IServiceCollection services,
        Func<CspOptions, CspOptions> options
    )
    {
        return services.AddSingleton(options(CspOptions.Empty));
    }

    public static IApplicationBuilder UseCsp(this IApplicationBuilder app, bool addNonce)
    {
        return app
            .UseMiddleware<CspMiddleWare>(addNonce);
    }
}
